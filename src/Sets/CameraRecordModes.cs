namespace GalvoFen.Sets
{
    /// <summary>What a camera recording captures: a camera animation, the 4D play-back, or a TimeLiner 4D video export.</summary>
    public enum CameraRecordMode { None, Animation, FourD, Export4D }

    /// <summary>Recorder state: Armed4D waits for 4D Play before Recording starts; Saving writes the file.</summary>
    public enum CameraRecordState { Idle, Armed4D, Recording, Saving }
}
