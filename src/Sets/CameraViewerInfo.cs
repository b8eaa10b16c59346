/*
 * Plain data holders with settable properties: an image job's progress and outcome, a viewer's
 * size, visibility and recording state, and a recording clock whose FrameByFrame is true only when
 * Engine equals "frames".
 */
namespace GalvoFen.Sets;

public sealed class CameraImageStatus {
	public bool Busy { get; set; }
	public bool Done { get; set; }
	public bool Ok { get; set; }
	public double Progress { get; set; }
	public int Tiles { get; set; }
	public int Tile { get; set; }
	public long Size { get; set; }
	public string Mime { get; set; }
	public string Message { get; set; }
	public long Ms { get; set; }
}

public sealed class CameraViewerInfo {
	public int Models { get; set; }
	public bool Visible { get; set; }
	public int W { get; set; }
	public int H { get; set; }
	public bool Recording { get; set; }
}

public sealed class CameraRecClock {
	public bool Rec { get; set; }
	/// <summary>
	/// K starts at 1 rather than 0, so a fresh clock has a factor of one.
	/// </summary>
	public double K { get; set; } = 1;
	public string Engine { get; set; }
	public double Vt { get; set; }
	public bool Busy { get; set; }
	public int Frames { get; set; }
	public int Dupes { get; set; }
	public bool FrameByFrame => Engine == "frames";
}
