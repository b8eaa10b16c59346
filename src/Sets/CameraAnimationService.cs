/*
 * Controls the 3D viewer's camera through the script bridge at window.bim4d.cam. It evaluates
 * script calls in the WebView2 core and reacts to web messages the page posts back. Preview
 * playback of keyframe animations goes through PrepareAsync, which loads the payload once and
 * reuses it until the payload or the viewer's status changes; Play, Seek and Stop then act on that
 * loaded animation. TimeLiner simulation time reaches the camera through OnSimTime, and in drive
 * mode the camera's "camSim" messages push dates back into the TimeLiner view model. Video and
 * still-image exports follow a fixed order: prepare and choose a path, start in the viewer, wait
 * for completion, pull base64 chunks into a ".part" file, verify the byte count and move it into
 * place. Recording moves through Idle, Armed4D, Recording and Saving in RecordState, and the
 * _updatingFromJs flag keeps viewer-driven updates from being sent back as seeks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;

using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

using GalvoFen.Anim4D;
using GalvoFen.Clash;
using GalvoFen.Phasing;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using GalvoFen.ViewModels;
using GalvoFen.Views;

namespace GalvoFen.Sets
{
    /// <summary>
    /// Only one instance exists, reached through Instance, because the constructor is private. The
    /// static export option fields are shared by every binding to it and by the static Current*
    /// accessors.
    /// </summary>
    public sealed class CameraAnimationService : BaseViewModel
    {
        /// <summary>
        /// Lazy creates the service on first access to Instance; this also builds the record timer
        /// in the constructor.
        /// </summary>
        private static readonly Lazy<CameraAnimationService> _instance = new(() => new CameraAnimationService());
        public static CameraAnimationService Instance => _instance.Value;

        /// <summary>
        /// Used in both directions: camelCase names when C# objects are serialized into script
        /// arguments, and case-insensitive matching when viewer replies are read into CameraView,
        /// status and clock types.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        private CameraAnimationService()
        {
            // Ticks every 500 ms only while StartRecordingAsync has started it, and refreshes the
            // elapsed-time text. StopRecordingAsync, CancelRecordingAsync and
            // ResetForProjectChange stop it.
            _recTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _recTimer.Tick += (_, __) => UpdateRecordText();
        }

        public event Action<string>? StatusChanged;

        /// <summary>
        /// Each status line goes to StatusChanged subscribers and to Bim3dUndoService.Report, so
        /// both listeners see the same messages in the same order.
        /// </summary>
        private void Status(string message)
        {
            StatusChanged?.Invoke(message);
            Bim3dUndoService.Report(message);
        }

        /// <summary>
        /// _loadedAnim is the SetItem whose payload the viewer last accepted through load().
        /// _loadedAnimJson is that exact payload, compared in PrepareAsync to skip reloading.
        /// _updatingFromJs is raised while viewer data is written into the transport properties, so
        /// PlayProgress does not start a seek.
        /// </summary>
        private SetItem _loadedAnim;
        private string _loadedAnimJson;
        private bool _updatingFromJs;

        public SetItem LoadedAnimation => _loadedAnim;

        private bool _isPlaying;
        public bool IsPlaying
        {
            get => _isPlaying;
            private set
            {
                // PlayButtonToolTip depends only on IsPlaying, so it is re-announced only when
                // SetProperty reports an actual change.
                if (SetProperty(ref _isPlaying, value))
                    OnPropertyChanged(nameof(PlayButtonToolTip));
            }
        }

        public string PlayButtonToolTip => IsPlaying ? "Tạm dừng diễn hoạt" : "Chạy diễn hoạt (Run)";

        private double _playTime;
        public double PlayTime
        {
            get => _playTime;
            private set
            {
                // PlayTimeText is built from PlayTime and PlayTotal, so both setters raise its
                // change notification.
                if (SetProperty(ref _playTime, value))
                    OnPropertyChanged(nameof(PlayTimeText));
            }
        }

        private double _playTotal;
        public double PlayTotal
        {
            get => _playTotal;
            private set
            {
                if (SetProperty(ref _playTotal, value))
                    OnPropertyChanged(nameof(PlayTimeText));
            }
        }

        /// <summary>
        /// For example, PlayTime 12.5 and PlayTotal 75 give "00:12.5 / 01:15.0".
        /// </summary>
        public string PlayTimeText => FormatTime(PlayTime) + " / " + FormatTime(PlayTotal);

        private double _playProgress;
        public double PlayProgress
        {
            get => _playProgress;
            set
            {
                // NaN and infinities become 0, then the value is clamped to 0..1. For example, 1.7
                // is stored as 1 and -0.2 as 0.
                value = Math.Clamp(double.IsFinite(value) ? value : 0, 0, 1);
                if (!SetProperty(ref _playProgress, value)) return;
                // Only a change made by the UI seeks the viewer. Writes from OnAnimProgress,
                // PrepareAsync, StopAsync or a reset set _updatingFromJs first, and without a
                // loaded animation there is nothing to seek.
                if (_updatingFromJs || _loadedAnim == null) return;
                // The seek is not awaited, so the setter returns at once and the viewer's reply
                // comes back later through camAnimProgress.
                _ = SeekAsync(value);
            }
        }

        private static string FormatTime(double sec)
        {
            // Negative or non-finite seconds display as zero.
            if (!double.IsFinite(sec) || sec < 0) sec = 0;
            TimeSpan ts = TimeSpan.FromSeconds(sec);
            // At one hour or more the output is h:mm:ss, otherwise mm:ss plus tenths. For example,
            // 3725 s gives "1:02:05" and 75.34 s gives "01:15.3", where 340 ms / 100 = 3.
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}"
                : $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 100}";
        }

        /// <summary>
        /// The core whose WebMessageReceived event is subscribed to OnWebMessage, kept so it can be
        /// unsubscribed when a different core appears.
        /// </summary>
        private CoreWebView2 _hookedCore;

        /// <summary>
        /// Each read fetches the current viewer's core. An exception while reaching it counts as no
        /// viewer, so every bridge call then returns null.
        /// </summary>
        private CoreWebView2 Core
        {
            get
            {
                CoreWebView2 core;
                try { core = IfcViewerPanel.Current?.Viewer?.CoreWebView2; }
                catch { core = null; }

                // When the panel yields a different core instance, the handler moves to it and the
                // old subscription is removed. This keeps exactly one subscription on the current
                // core, so viewer messages are not handled twice.
                if (core != null && !ReferenceEquals(core, _hookedCore))
                {
                    if (_hookedCore != null)
                    {
                        try { _hookedCore.WebMessageReceived -= OnWebMessage; }
                        catch { }
                    }
                    core.WebMessageReceived += OnWebMessage;
                    _hookedCore = core;
                }
                return core;
            }
        }

        /// <summary>
        /// ExecuteScriptAsync returns the script result as JSON text. Empty results, the JSON
        /// "null" and any exception all map to null, so callers read null as "bridge missing or
        /// call failed" and anything else as a JSON value such as "true" or a quoted string.
        /// </summary>
        private async Task<string> EvalAsync(string script)
        {
            CoreWebView2 core = Core;
            if (core == null) return null;

            try
            {
                string result = await core.ExecuteScriptAsync(script);
                return string.IsNullOrEmpty(result) || result == "null" ? null : result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The guard makes the whole expression evaluate to null when the bridge object is absent.
        /// The call text is appended as is, so callers must build it from N() and Js() output.
        /// </summary>
        private Task<string> CamAsync(string call) =>
            EvalAsync("(window.bim4d && window.bim4d.cam) ? window.bim4d.cam." + call + " : null");

        /// <summary>
        /// The "R" format with the invariant culture always writes a dot decimal separator, so 0.25
        /// becomes "0.25" on any locale. NaN or infinity is sent as 0.
        /// </summary>
        private static string N(double v) =>
            (double.IsFinite(v) ? v : 0).ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Produces JSON that is also a valid script literal. An object becomes an object literal,
        /// and a string such as an env JSON blob becomes a quoted, escaped string argument.
        /// </summary>
        private static string Js(object value) => JsonSerializer.Serialize(value, JsonOpts);

        /// <summary>
        /// Script strings come back from ExecuteScriptAsync JSON-quoted, so they must be decoded
        /// here. A JSON null gives null, and non-string JSON such as a number or object makes
        /// Deserialize throw, which also gives null.
        /// </summary>
        private static string ReadJsString(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize<string>(json); }
            catch { return null; }
        }

        /// <summary>Kiểm tra bridge JS trong WebView2 đã sẵn sàng hay chưa.</summary>
        public async Task<bool> IsViewerReadyAsync() =>
            await EvalAsync("!!(window.bim4d && window.bim4d.cam)") == "true";

        // =====================================================================
        // 3. HÀM CORE: NHẬN DỮ LIỆU TỪ JAVASCRIPT GỞI RA (Progress, Ready, Sim)
        // =====================================================================
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The string form is tried first. If the page posted a non-string value, the JSON form
            // is used instead, so both kinds of message reach the same parsing below.
            string json = null;
            try { json = e.TryGetWebMessageAsString(); }
            catch { }
            if (json == null)
            {
                try { json = e.WebMessageAsJson; }
                catch { return; }
            }
            // A cheap substring filter: every type handled below starts with "cam", so other
            // messages are dropped before any JSON is parsed.
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"cam", StringComparison.Ordinal) < 0) return;

            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // A message needs an object root with a string "type"; anything else is ignored
                // without error.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out JsonElement t)
                    || t.ValueKind != JsonValueKind.String)
                    return;

                switch (t.GetString())
                {
                    case "camAnimProgress":
                        OnAnimProgress(root);
                        break;
                    case "camRecReady":
                        // Completes the wait in StopRecordingAsync. Clone is needed because the
                        // JsonDocument is disposed when this method leaves the using scope. With
                        // no pending wait the message is dropped.
                        _recReadyTcs?.TrySetResult(root.Clone());
                        break;
                    case "camSim":
                        OnCamSim(root);
                        break;
                    case "camRecError":
                        // A missing "message" falls back to a generic text. A non-string message
                        // would throw from GetString and be swallowed by the outer catch.
                        var errMsg = root.TryGetProperty("message", out JsonElement ee) ? ee.GetString() : null;
                        Status("Lỗi khi ghi video: " + (errMsg ?? "không rõ"));
                        break;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Progress for any animation other than the loaded one is ignored, so a message from a
        /// reloaded or replaced animation cannot move the transport of the current one.
        /// </summary>
        private void OnAnimProgress(JsonElement msg)
        {
            string id = msg.TryGetProperty("id", out JsonElement i) ? i.GetString() : null;
            if (_loadedAnim == null || id != _loadedAnim.Id) return;

            // Missing or non-numeric "t" and "total" read as 0. Only a literal JSON true counts
            // for "playing" and "ended".
            double t = msg.TryGetProperty("t", out JsonElement tt) && tt.TryGetDouble(out double tv) ? tv : 0;
            double total = msg.TryGetProperty("total", out JsonElement tl) && tl.TryGetDouble(out double tlv) ? tlv : 0;
            bool playing = msg.TryGetProperty("playing", out JsonElement p) && p.ValueKind == JsonValueKind.True;
            bool ended = msg.TryGetProperty("ended", out JsonElement en) && en.ValueKind == JsonValueKind.True;

            // Raising the flag turns these writes into display updates only. Without it, setting
            // PlayProgress would seek the viewer back to the position it just reported.
            _updatingFromJs = true;
            try
            {
                PlayTotal = total;
                PlayTime = t;
                // For example, t = 3 and total = 12 give progress 0.25. A total of zero gives 0
                // instead of dividing by zero.
                PlayProgress = total > 0 ? t / total : 0;
                IsPlaying = playing;
            }
            finally { _updatingFromJs = false; }

            // When an animation export reaches its end, the recording finishes by itself. This
            // does not apply to 4D or TimeLiner recordings.
            if (ended && _recordState == CameraRecordState.Recording && _recMode == CameraRecordMode.Animation)
                _ = FinishAnimationRecordingAsync();
        }

        /// <summary>
        /// Reads the viewer's camera state and returns null if the reply is missing, unparsable or
        /// fails IsValid. On success it adds the current environment snapshot and, when the 3D
        /// phase view is active, its phase and filter ids; otherwise both ids are null.
        /// </summary>
        public async Task<CameraView> GetCameraAsync()
        {
            string json = await CamAsync("state()");
            if (json == null) return null;

            CameraView view;
            try { view = JsonSerializer.Deserialize<CameraView>(json, JsonOpts); }
            catch { return null; }
            if (view == null || !view.IsValid) return null;

            view.Env = await GetEnvSnapshotAsync();
            // A failure while reading the phase view only leaves the phase fields as they are; the
            // camera view is still returned.
            try
            {
                PhaseView3D phase = PhaseView3D.Instance;
                view.PhaseId = phase.IsActive ? phase.PhaseId : null;
                view.PhaseFilterId = phase.IsActive ? phase.FilterId : null;
            }
            catch { }
            return view;
        }

        /// <summary>
        /// Prefers env.snapshot() and falls back to env.get(). The result is decoded as a JSON
        /// string, so a reply that is not a string yields null.
        /// </summary>
        public async Task<string> GetEnvSnapshotAsync()
        {
            try
            {
                return ReadJsString(await EvalAsync(
                    "(function(){ var e = window.bim4d && window.bim4d.env; if (!e) return null; " +
                    "return e.snapshot ? e.snapshot() : (e.get ? e.get() : null); })()"));
            }
            catch { return null; }
        }

        /// <summary>
        /// Applies a stored environment JSON and returns the environment as it was before, for a
        /// later restore. It returns null when env is blank, when the viewer cannot report its
        /// current environment, or when set() is unavailable.
        /// </summary>
        public async Task<string> ApplyEnvAsync(string env)
        {
            if (string.IsNullOrWhiteSpace(env)) return null;

            string old = ReadJsString(await EvalAsync(
                "(window.bim4d && window.bim4d.env && window.bim4d.env.get) ? window.bim4d.env.get() : null"));
            // Without the previous state nothing is applied, so every non-null return value can be
            // used to undo the change.
            if (old == null) return null;

            // The script parses the passed text, removes sunAlt and lamps before calling set(),
            // and sets everSet to true. The env string is passed as a quoted literal through Js().
            string r = await EvalAsync(
                "(function(j){ var e = window.bim4d && window.bim4d.env; if (!e || !e.set) return null; " +
                "var o = JSON.parse(j); delete o.sunAlt; delete o.lamps; o.everSet = true; e.set(o); return true; })(" +
                Js(env) + ")");
            return r == null ? null : old;
        }

        /// <summary>
        /// Returns null when no viewer panel exists or the capture gives no image; otherwise the
        /// PNG goes through ClashImageUtil.CompressForStorage before it is returned.
        /// </summary>
        public async Task<byte[]> CaptureThumbnailAsync()
        {
            IfcViewerPanel viewer = IfcViewerPanel.Current;
            if (viewer == null) return null;
            byte[] png = await viewer.CaptureViewportPngAsync();
            return png == null ? null : ClashImageUtil.CompressForStorage(png, 400, 80);
        }

        public async Task<bool> GoToAsync(CameraView view, bool animate = true)
        {
            if (view == null || !view.IsValid) return false;
            // A null reply means the bridge is missing or the call failed. IsPlaying is cleared
            // locally only after the viewer accepted the goTo call.
            if (await CamAsync($"goTo({Js(view)},{(animate ? "true" : "false")})") == null) return false;
            IsPlaying = false;
            return true;
        }

        private CameraRecordState _recordState = CameraRecordState.Idle;
        public CameraRecordState RecordState
        {
            get => _recordState;
            private set
            {
                // Every derived flag and the 4D tooltip read _recordState, so each is
                // re-announced. The command requery lets bound buttons re-check whether they are
                // enabled.
                if (!SetProperty(ref _recordState, value)) return;
                OnPropertyChanged(nameof(IsRecordBusy));
                OnPropertyChanged(nameof(IsRecordIdle));
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(IsArmed4D));
                OnPropertyChanged(nameof(Record4DToolTip));
                CommandManagerRequery();
            }
        }

        public bool IsRecordBusy => _recordState != CameraRecordState.Idle;
        public bool IsRecordIdle => _recordState == CameraRecordState.Idle;
        public bool IsRecording => _recordState == CameraRecordState.Recording;
        public bool IsArmed4D => _recordState == CameraRecordState.Armed4D;

        public string Record4DToolTip => _recordState switch
        {
            CameraRecordState.Armed4D => "Đang chờ bấm Play ở bảng ⏱ 4D. Bấm lại để huỷ",
            CameraRecordState.Recording => "Dừng ghi và lưu video",
            _ => "Ghi video mô phỏng 4D: chọn nơi lưu, rồi bấm Play ở bảng ⏱ 4D (dưới vùng 3D) là bắt đầu ghi; Pause hoặc chạy hết là tự lưu"
        };

        /// <summary>
        /// Each label list is built once from the matching static table, so the Index properties
        /// below point into the same tables as these labels.
        /// </summary>
        public IReadOnlyList<string> ExportResolutionLabels { get; } = ExportResolutions.Select(r => r.Label).ToList();
        public IReadOnlyList<string> ExportQualityLabels { get; } = ExportQualities.Select(q => q.Label).ToList();
        public IReadOnlyList<string> ImageResolutionLabels { get; } = ImageResolutions.Select(r => r.Label).ToList();
        public IReadOnlyList<string> ImageQualityLabels { get; } = ImageQualities.Select(q => q.Label).ToList();
        public IReadOnlyList<string> ExportGradeLabels { get; } = ExportGrades.Select(g => g.Label).ToList();
        public IReadOnlyList<string> ExportBlurLabels { get; } = ExportBlurs.Select(b => b.Label).ToList();

        public int ExportResolutionIndex
        {
            get => _exportResIndex;
            set
            {
                // The index is clamped into the table. Picking a row wider than 1920 (2K or 4K)
                // also switches on frame-by-frame export.
                value = Math.Clamp(value, 0, ExportResolutions.Count - 1);
                if (_exportResIndex == value) return;
                _exportResIndex = value;
                OnPropertyChanged(nameof(ExportResolutionIndex));
                if (ExportResolutions[value].Width > 1920 && !_exportFrames) ExportFrames = true;
            }
        }

        /// <summary>
        /// Switching frames off resets quality, grade and blur to their first rows.
        /// StartRecordingAsync sends quality, grade and blur only when frame-by-frame recording is
        /// in use.
        /// </summary>
        public bool ExportFrames
        {
            get => _exportFrames;
            set
            {
                if (_exportFrames == value) return;
                _exportFrames = value;
                OnPropertyChanged(nameof(ExportFrames));
                if (!value && _exportQuality > 0)
                {
                    _exportQuality = 0;
                    OnPropertyChanged(nameof(ExportQualityIndex));
                }
                if (!value && _exportGrade > 0)
                {
                    _exportGrade = 0;
                    OnPropertyChanged(nameof(ExportGradeIndex));
                }
                if (!value && _exportBlur > 0)
                {
                    _exportBlur = 0;
                    OnPropertyChanged(nameof(ExportBlurIndex));
                }
            }
        }

        /// <summary>
        /// Static backing, so CurrentExportQuality and ExportQualityIndex read and write the same
        /// value. The static setter clamps the value but raises no change notification.
        /// </summary>
        private static int _exportQuality;
        public static int CurrentExportQuality
        {
            get => _exportQuality;
            set => _exportQuality = Math.Clamp(value, 0, ExportQualities.Count - 1);
        }

        public int ExportQualityIndex
        {
            get => _exportQuality;
            set
            {
                value = Math.Clamp(value, 0, ExportQualities.Count - 1);
                if (_exportQuality == value) return;
                _exportQuality = value;
                OnPropertyChanged(nameof(ExportQualityIndex));
                // Any quality above the first row turns frame-by-frame export on through
                // ExportFrames.
                if (value > 0 && !_exportFrames) ExportFrames = true;
            }
        }

        public int ImageResolutionIndex
        {
            get => _imageResIndex;
            set
            {
                // Clamped like the video indexes, but image settings have no link to the
                // frame-by-frame option.
                value = Math.Clamp(value, 0, ImageResolutions.Count - 1);
                if (_imageResIndex == value) return;
                _imageResIndex = value;
                OnPropertyChanged(nameof(ImageResolutionIndex));
            }
        }

        public int ImageQualityIndex
        {
            get => _imageQuality;
            set
            {
                value = Math.Clamp(value, 0, ImageQualities.Count - 1);
                if (_imageQuality == value) return;
                _imageQuality = value;
                OnPropertyChanged(nameof(ImageQualityIndex));
            }
        }

        /// <summary>
        /// Static backing shared by CurrentExportGrade and ExportGradeIndex, with the same clamping
        /// rules as the quality setting.
        /// </summary>
        private static int _exportGrade;
        public static int CurrentExportGrade
        {
            get => _exportGrade;
            set => _exportGrade = Math.Clamp(value, 0, ExportGrades.Count - 1);
        }

        public int ExportGradeIndex
        {
            get => _exportGrade;
            set
            {
                value = Math.Clamp(value, 0, ExportGrades.Count - 1);
                if (_exportGrade == value) return;
                _exportGrade = value;
                OnPropertyChanged(nameof(ExportGradeIndex));
                // Choosing a colour grade also switches on frame-by-frame export.
                if (value > 0 && !_exportFrames) ExportFrames = true;
            }
        }

        private static int _exportBlur;
        public static int CurrentExportBlur
        {
            get => _exportBlur;
            set => _exportBlur = Math.Clamp(value, 0, ExportBlurs.Count - 1);
        }

        /// <summary>
        /// Same pattern as the grade: a motion-blur row above "none" turns on frame-by-frame
        /// export.
        /// </summary>
        public int ExportBlurIndex
        {
            get => _exportBlur;
            set
            {
                value = Math.Clamp(value, 0, ExportBlurs.Count - 1);
                if (_exportBlur == value) return;
                _exportBlur = value;
                OnPropertyChanged(nameof(ExportBlurIndex));
                if (value > 0 && !_exportFrames) ExportFrames = true;
            }
        }

        /// <summary>
        /// The still-image grade is stored apart from the video grade but indexes the same
        /// ExportGrades table.
        /// </summary>
        private static int _imageGrade;
        public int ImageGradeIndex
        {
            get => _imageGrade;
            set
            {
                value = Math.Clamp(value, 0, ExportGrades.Count - 1);
                if (_imageGrade == value) return;
                _imageGrade = value;
                OnPropertyChanged(nameof(ImageGradeIndex));
            }
        }

        /// <summary>
        /// Set while an image export runs. PrepareRecordingAsync reads the flag and refuses to
        /// start a video meanwhile.
        /// </summary>
        private bool _imageBusy;
        public bool IsImageBusy
        {
            get => _imageBusy;
            private set { if (SetProperty(ref _imageBusy, value)) CommandManagerRequery(); }
        }

        /// <summary>
        /// Static, so the last folder used is remembered across image exports for the rest of the
        /// session.
        /// </summary>
        private static string _lastImageFolder;

        /// <summary>
        /// Exports the set's camera view as a still image. Order: the dialog, jump to the view,
        /// start the render, poll status, pull chunks into a ".part" file, check the size, move it
        /// into place and clear the viewer's buffer. Any failure deletes the partial file and
        /// clears the viewer.
        /// </summary>
        public async Task ExportImageAsync(SetItem item)
        {
            CameraView view = item?.View;
            // Returns silently for a null item, a missing or invalid view, or an image export
            // already in progress.
            if (item == null || view == null || !view.IsValid || _imageBusy) return;

            if (_recordState != CameraRecordState.Idle)
            {
                Status("Đang ghi video, hãy dừng lượt ghi trước khi xuất ảnh.");
                return;
            }

            if (!await IsViewerReadyAsync())
            {
                BTMessage.Show("3D Viewer chưa sẵn sàng. Hãy mở mô hình trước khi xuất ảnh.",
                    MessageInfo.Warning, MessageButtons.OK);
                return;
            }

            // The stored indexes are only changed through clamping setters, so these lookups stay
            // inside the tables.
            var res = ImageResolutions[_imageResIndex];
            var q = ImageQualities[_imageQuality];

            var dlg = new SaveFileDialog
            {
                Title = "Lưu ảnh",
                FileName = SafeFileName($"{item.Name} {res.Width}x{res.Height}") + ".png",
                DefaultExt = ".png",
                AddExtension = true,
                OverwritePrompt = true,
                Filter = "Ảnh PNG, giữ nguyên chất lượng (*.png)|*.png|Ảnh JPG, file nhẹ (*.jpg)|*.jpg",
                InitialDirectory = _lastImageFolder
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };
            // The dialog is owned by the main window when there is one. Cancel or close ends the
            // export before any viewer work starts.
            if ((System.Windows.Application.Current?.MainWindow is { } owner
                    ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != true)
                return;

            string path = dlg.FileName;
            _lastImageFolder = Path.GetDirectoryName(path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The file format follows the extension the user typed or chose, so a ".jpeg" name
            // also gives JPEG output.
            bool jpg = ext is ".jpg" or ".jpeg";
            string mime = jpg ? "image/jpeg" : "image/png";

            IsImageBusy = true;
            string tmp = null;
            try
            {
                Status($"Đang xuất ảnh {res.Width} × {res.Height}...");
                // The camera jumps to the saved view without animation before the render starts,
                // so the render uses that viewpoint.
                await GoToAsync(view, animate: false);

                // Options are serialized camelCase for imgStart. A row-0 grade sends grade as
                // null, and a blank stored environment sends env as null.
                var opt = new
                {
                    width = res.Width,
                    height = res.Height,
                    msaa = q.MsaaSamples,
                    shadowScale = q.ShadowScale,
                    shadowBlurFrac = q.ShadowBlurFrac,
                    grade = ExportGrades[_imageGrade].Opt,
                    mime,
                    quality = 0.95,
                    dpi = 300,
                    env = string.IsNullOrWhiteSpace(view.Env) ? null : view.Env
                };
                string started = ReadJsString(await CamAsync("imgStart(" + Js(opt) + ")"));
                // Only the string "ok" means the render started. "busy" gets its own message; any
                // other reply, including null, is reported as the viewer being unable to export
                // images.
                if (started != "ok")
                    throw new InvalidOperationException(started == "busy"
                        ? "3D Viewer đang ghi video hoặc đang xuất 1 ảnh khác."
                        : "3D Viewer chưa xuất ảnh được. Hãy cập nhật GalvoFen bản mới.");

                CameraImageStatus st = null;
                Stopwatch sw = Stopwatch.StartNew();
                // Polls every 300 ms for up to 30 minutes. A null status means the bridge is gone
                // and aborts at once, while a null parse result just waits for the next poll.
                while (sw.Elapsed.TotalMinutes < 30)
                {
                    await Task.Delay(300);
                    string status = await CamAsync("imgStatus()");
                    if (status == null)
                        throw new InvalidOperationException("Mất kết nối với 3D Viewer trong lúc xuất ảnh.");
                    st = JsonSerializer.Deserialize<CameraImageStatus>(status, JsonOpts);
                    if (st == null) continue;
                    if (st.Done) break;
                    // For example, Progress 0.42 with Tile 1 of Tiles 4 shows "42% (phần 2/4)".
                    // Math.Min keeps the part number from passing the tile count.
                    Status($"Đang xuất ảnh {res.Width} × {res.Height}... {Math.Round(st.Progress * 100)}%"
                           + (st.Tiles > 1 ? $" (phần {Math.Min(st.Tile + 1, st.Tiles)}/{st.Tiles})" : ""));
                }
                // Leaving the loop without a finished status counts as a timeout. A finished
                // status without Ok uses the viewer's own message when it gave one.
                if (st == null || !st.Done)
                    throw new TimeoutException("Quá thời gian xuất ảnh (30 phút).");
                if (!st.Ok)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(st.Message)
                        ? "3D Viewer không tạo được ảnh." : st.Message);
                if (st.Size <= 0)
                    throw new InvalidOperationException("Ảnh rỗng (0 byte).");

                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Data is written to "<path>.part" first, so the chosen file is replaced only
                // after the byte count matches.
                tmp = path + ".part";
                const int chunk = 6 * 1024 * 1024;
                long written = 0;
                await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Chunk i is requested with a size of 6 MiB (6,291,456 bytes). An empty string
                    // marks the end; null means the image data vanished mid-transfer and aborts.
                    for (int i = 0; ; i++)
                    {
                        string b64 = ReadJsString(await CamAsync($"imgChunk({i},{chunk})"));
                        if (b64 == null)
                            throw new InvalidOperationException("Mất dữ liệu ảnh giữa chừng (3D Viewer vừa nạp lại?).");
                        if (b64.Length == 0) break;
                        byte[] bytes = Convert.FromBase64String(b64);
                        await fs.WriteAsync(bytes);
                        written += bytes.Length;
                    }
                }
                // For example, a status Size of 12,000,000 bytes needs exactly that many decoded
                // bytes; a shortfall keeps the ".part" file out of place and reports both counts.
                if (written != st.Size)
                    throw new InvalidOperationException($"Ảnh lưu thiếu dữ liệu ({written:N0}/{st.Size:N0} byte).");
                // Clearing tmp after the move stops the catch block from deleting the finished
                // file if a later step throws.
                File.Move(tmp, path, overwrite: true);
                tmp = null;
                await CamAsync("imgClear()");

                // Print size at 300 dpi: 3840 px / 300 × 2.54 = 32.5 cm, shown as 33, and 2160 px
                // gives 18.3 cm, shown as 18.
                double cm = res.Width / 300.0 * 2.54;
                double cmH = res.Height / 300.0 * 2.54;
                Status($"Đã lưu ảnh: {Path.GetFileName(path)} ({st.Size / 1024.0 / 1024.0:0.0} MB, {st.Ms / 1000.0:0.0} giây)");
                if (BTMessage.Show(
                        $"Đã lưu ảnh {res.Width} × {res.Height}:\n{path}\n\nIn ở 300 dpi được khổ {cm:0} × {cmH:0} cm.\n\nMở thư mục chứa ảnh?",
                        MessageInfo.Success, MessageButtons.YesNo, "Xuất ảnh") == MessageResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                        {
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Removes the partial file and frees the viewer's image buffer. Both steps ignore
                // their own errors so the error dialog still appears.
                if (tmp != null) { try { File.Delete(tmp); } catch { } }
                try { await CamAsync("imgClear()"); } catch { }
                Status("Không xuất được ảnh.");
                BTMessage.ShowError("Không xuất được ảnh.\n\n" + ex.Message, ex, "Xuất ảnh");
            }
            finally
            {
                // Cleared on both success and failure, which releases the image-busy guard used by
                // the video code.
                IsImageBusy = false;
            }
        }

        /// <summary>
        /// Returns null when the viewer has no recClock or its reply does not parse.
        /// </summary>
        public async Task<CameraRecClock> GetRecClockAsync()
        {
            string json = await EvalAsync(
                "(window.bim4d && window.bim4d.cam && window.bim4d.cam.recClock) ? " +
                "window.bim4d.cam.recClock() : null");
            if (json == null) return null;
            try { return JsonSerializer.Deserialize<CameraRecClock>(json, JsonOpts); }
            catch { return null; }
        }

        /// <summary>
        /// Waits ms of recorded video time instead of wall time while the viewer is recording,
        /// since frame-by-frame capture can run slower than real time. Without an active recording
        /// it is a plain delay. It stops when stop() returns true, when recording ends or after 5
        /// minutes of wall time.
        /// </summary>
        public async Task WaitVideoAsync(double ms, Func<bool> stop = null)
        {
            CameraRecClock c = await GetRecClockAsync();
            if (c == null || !c.Rec)
            {
                await Task.Delay((int)Math.Max(0, ms));
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            double end = c.Vt + ms;
            while (sw.Elapsed.TotalMinutes < 5)
            {
                if (stop?.Invoke() ?? false) return;
                CameraRecClock cur = await GetRecClockAsync();
                if (cur == null || !cur.Rec || cur.Vt >= end) return;
                // The sleep is half the remaining video time scaled by K (at least 1), clamped to
                // 15..100 ms. For example, 200 ms left with K = 1 gives 100 ms, and 20 ms left
                // gives 10, raised to 15.
                await Task.Delay(Math.Clamp((int)((end - cur.Vt) * Math.Max(1, cur.K) / 2), 15, 100));
            }
        }

        /// <summary>
        /// Asks the viewer whether frame-by-frame encoding works at the given size. "ok" returns
        /// true, "no" or no reply returns false, and any other answer is retried every 100 ms for
        /// up to 4 seconds before giving up.
        /// </summary>
        private async Task<bool> ProbeFramesAsync(object opt)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 4000)
            {
                string flag = ReadJsString(await EvalAsync(
                    "(window.bim4d && window.bim4d.cam && window.bim4d.cam.recProbe) ? " +
                    "window.bim4d.cam.recProbe(" + Js(opt) + ") : \"no\""));
                if (flag == "ok") return true;
                if (flag == "no" || flag == null) return false;
                await Task.Delay(100);
            }
            return false;
        }

        private string _recordText = "";
        public string RecordText
        {
            get => _recordText;
            private set => SetProperty(ref _recordText, value);
        }

        /// <summary>
        /// The kind of the active recording, which decides which events end it: animation end, 4D
        /// pause, or an explicit stop for TimeLiner export.
        /// </summary>
        private CameraRecordMode _recMode = CameraRecordMode.None;
        public CameraRecordMode RecordMode => _recMode;

        private string _recPath;
        private DateTime _recStarted;
        /// <summary>
        /// The wait created by StopRecordingAsync and completed by the "camRecReady" message or by
        /// ResetForProjectChange.
        /// </summary>
        private TaskCompletionSource<JsonElement?> _recReadyTcs;

        /// <summary>
        /// Sync state for the 4D schedule: _syncJson is the payload last sent with syncSet, and
        /// _lastSyncU starts at -1 so the first sync is never skipped as unchanged.
        /// </summary>
        private bool _simPlaying;
        private string _syncJson;
        private string _syncAnimId;
        private DateTime _lastSyncAt;
        private double _lastSyncU = -1;

        /// <summary>
        /// Last simulation date reported by OnSimTime; HasSimDate is announced only when it first
        /// becomes set or is reset.
        /// </summary>
        private DateTime? _lastSimDate;
        public DateTime? LastSimDate => _lastSimDate;
        public bool HasSimDate => _lastSimDate.HasValue;

        private readonly DispatcherTimer _recTimer;

        // Suggests the UI to enable buttons based on state changes
        private static void CommandManagerRequery()
        {
            // Exceptions from the requery are ignored, so a state change never fails because of
            // it.
            try { System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
            catch { }
        }

        private void UpdateRecordText()
        {
            // Saving matches no case, so the text StopRecordingAsync writes while saving stays in
            // place.
            switch (_recordState)
            {
                case CameraRecordState.Recording:
                    // For example, 125 seconds since the start shows as "Đang ghi 02:05", plus the
                    // mode suffix for 4D and TimeLiner recordings.
                    TimeSpan elapsed = DateTime.Now - _recStarted;
                    string mode = _recMode == CameraRecordMode.FourD ? " (mô phỏng 4D)"
                        : _recMode == CameraRecordMode.Export4D ? " (xuất video 4D từ TimeLiner)" : "";
                    RecordText = $"Đang ghi {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}{mode}";
                    break;
                case CameraRecordState.Armed4D:
                    RecordText = "Chờ bấm Play ở bảng ⏱ 4D...";
                    break;
                case CameraRecordState.Idle:
                    RecordText = "";
                    break;
            }
        }

        /// <summary>
        /// Keeps only keyframe children that have a valid view, in their stored order; every
        /// playback and export count uses this filtered list.
        /// </summary>
        public static List<SetItem> GetKeyframes(SetItem anim) =>
            anim.Sets
                .Where(k => k.Type == SetType.Keyframe && k.View != null && k.View.IsValid)
                .ToList();

        /// <summary>
        /// Builds the payload sent to load and syncSet. Negative transition and hold times are sent
        /// as 0, each frame carries its env only when EnvAnim is on, and anchors are sent as OLE
        /// Automation dates only when Sync4D is on.
        /// </summary>
        private static object BuildAnimPayload(SetItem anim, bool? loopOverride = null) => new
        {
            id = anim.Id,
            name = anim.Name,
            loop = loopOverride ?? anim.Loop,
            smooth = anim.Smooth,
            envAnim = anim.EnvAnim,
            sync4d = anim.Sync4D,
            sunBy4d = anim.SunBy4D,
            frames = GetKeyframes(anim).Select(k => new
            {
                px = k.View.Px,
                py = k.View.Py,
                pz = k.View.Pz,
                tx = k.View.Tx,
                ty = k.View.Ty,
                tz = k.View.Tz,
                fov = k.View.Fov,
                transitionSec = Math.Max(0, k.TransitionSec),
                holdSec = Math.Max(0, k.HoldSec),
                env = anim.EnvAnim ? k.View.Env : null,
                anchor = (anim.Sync4D && k.AnchorDate.HasValue)
                    ? (double?)k.AnchorDate.Value.ToOADate() : null
            }).ToArray()
        };

        /// <summary>
        /// True only for a Sync4D animation with at least one valid keyframe that has an anchor
        /// date; such animations also move the 4D schedule during playback.
        /// </summary>
        public static bool DrivesSchedule(SetItem anim) =>
            anim is { Type: SetType.Animation, Sync4D: true }
            && GetKeyframes(anim).Any(k => k.AnchorDate.HasValue);

        #region Preview Transport

        /// <summary>
        /// Loads anim into the viewer unless the same instance with an identical payload is already
        /// loaded and the viewer's status still names its id. A successful load resets the
        /// transport to time 0, paused, with the new total.
        /// </summary>
        public async Task<bool> PrepareAsync(SetItem anim, bool? loopOverride = null)
        {
            if (anim == null || anim.Type != SetType.Animation) return false;

            string json = Js(BuildAnimPayload(anim, loopOverride));
            if (ReferenceEquals(_loadedAnim, anim) && json == _loadedAnimJson)
            {
                string statusJson = await CamAsync("status()");
                // The status check catches a viewer that reloaded and lost the animation while the
                // C# side still holds it.
                if (statusJson != null && statusJson.Contains("\"animId\":" + Js(anim.Id), StringComparison.Ordinal))
                    return true;
            }

            string result = await CamAsync("load(" + json + ")");
            if (result == null)
            {
                // Clearing the stored payload makes the next call load again instead of trusting
                // the skip check.
                _loadedAnimJson = null;
                return false;
            }

            _loadedAnim = anim;
            _loadedAnimJson = json;
            OnPropertyChanged(nameof(LoadedAnimation));

            // A reply without a numeric "total", or one that does not parse, leaves the total at
            // 0.
            double total = 0;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(result);
                if (doc.RootElement.TryGetProperty("total", out JsonElement tt) && tt.TryGetDouble(out double tv))
                    total = tv;
            }
            catch { }

            // Guarded so resetting PlayProgress does not trigger a seek while the animation is
            // being loaded.
            _updatingFromJs = true;
            try
            {
                PlayTotal = total;
                PlayTime = 0;
                PlayProgress = 0;
                IsPlaying = false;
            }
            finally { _updatingFromJs = false; }

            return true;
        }

        /// <summary>
        /// Order: refuse with no keyframes, ensure the animation is loaded, open the 4D drive when
        /// the animation drives the schedule, tell the viewer whether to drive, then play. Returns
        /// true only when play() replies true.
        /// </summary>
        public async Task<bool> PlayAsync(SetItem anim, bool fromStart = false)
        {
            if (GetKeyframes(anim).Count == 0)
            {
                Status("Diễn hoạt chưa có khung hình nào. Bấm ➕ để thêm góc nhìn hiện tại, hoặc kéo góc nhìn vào.");
                return false;
            }
            if (!await PrepareAsync(anim))
            {
                Status("3D Viewer chưa sẵn sàng.");
                return false;
            }

            // If the schedule cannot be opened, vm is null and the animation plays camera-only
            // with drive(false).
            TimeLinerVM vm = DrivesSchedule(anim) ? await EnsureDrive4DAsync(false) : null;
            await CamAsync("drive(" + (vm != null ? "true" : "false") + ")");
            string r = await CamAsync("play(" + (fromStart ? "true" : "false") + ")");
            return r == "true";
        }

        public async Task PauseAsync()
        {
            await CamAsync("pause()");
            IsPlaying = false;
        }

        /// <summary>
        /// toStart is passed to the viewer, but locally the transport is always reset to time 0 and
        /// paused, under the guard so no seek is sent back.
        /// </summary>
        public async Task StopAsync(bool toStart = true)
        {
            await CamAsync("stop(" + (toStart ? "true" : "false") + ")");
            _updatingFromJs = true;
            try
            {
                IsPlaying = false;
                PlayTime = 0;
                PlayProgress = 0;
            }
            finally { _updatingFromJs = false; }
        }

        /// <summary>
        /// Re-prepares first so a seek after a viewer reload loads the animation again. When that
        /// reload happens, the transport is first reset to 0 before the seek is sent.
        /// </summary>
        private async Task SeekAsync(double u)
        {
            if (_loadedAnim == null) return;
            if (!await PrepareAsync(_loadedAnim)) return;
            await CamAsync("seek(" + N(u) + ")");
        }

        /// <summary>
        /// Only acts when anim is the loaded instance. A playing preview is stopped where it is,
        /// and clearing the stored payload forces a full load next time.
        /// </summary>
        public void ForgetAnimation(SetItem anim)
        {
            if (!ReferenceEquals(_loadedAnim, anim)) return;
            if (IsPlaying) _ = StopAsync(toStart: false);
            _loadedAnim = null;
            _loadedAnimJson = null;
            OnPropertyChanged(nameof(LoadedAnimation));
        }

        #endregion

        /// <summary>
        /// Records the simulation date on every call. Only in drive mode does it map the date to an
        /// animation position and sync the viewer camera to it.
        /// </summary>
        public void OnSimTime(DateTime simDate, DateTime projectStart, DateTime projectEnd, bool drive)
        {
            bool first = !HasSimDate;
            _lastSimDate = simDate;
            if (first) OnPropertyChanged(nameof(HasSimDate));

            if (!drive) return;
            // Without a Sync4D animation, the viewer's sync data is cleared once; later calls skip
            // the clear while _syncJson stays null.
            SetItem anim = SetVM.FindSync4DAnimation();
            if (anim == null)
            {
                if (_syncJson != null)
                {
                    _syncJson = null;
                    _syncAnimId = null;
                    _ = CamAsync("syncSet(null)");
                }
                return;
            }

            List<SetItem> frames = GetKeyframes(anim);
            if (frames.Count == 0) return;

            double u = MapSimToAnimation(frames, simDate, projectStart, projectEnd);

            // Looping is forced off so the mapped position stays inside one pass of the animation.
            string json = Js(BuildAnimPayload(anim, loopOverride: false));
            bool dirty = json != _syncJson || _syncAnimId != anim.Id;
            DateTime nowSync = DateTime.Now;
            // Skipped when the payload, the animation and the position (within 1e-7) are unchanged
            // and the last sync was under 250 ms ago. Any change in u or payload is sent at once.
            if (!dirty && Math.Abs(u - _lastSyncU) < 1e-7 && (nowSync - _lastSyncAt).TotalMilliseconds < 250) return;
            _lastSyncU = u;
            _lastSyncAt = nowSync;

            // A changed payload sends syncSet and sync in one script; the && makes sync run only
            // when syncSet returns a truthy value.
            string call = dirty
                ? "(window.bim4d.cam.syncSet(" + json + ") && window.bim4d.cam.sync(" + N(u) + "))"
                : "window.bim4d.cam.sync(" + N(u) + ")";
            _syncJson = json;
            _syncAnimId = anim.Id;
            // Schedule sync and preview playback exclude each other, so the preview transport is
            // shown as paused.
            if (IsPlaying) IsPlaying = false;
            _ = SendSyncAsync(call);
        }

        /// <summary>
        /// Any reply other than "true" clears _syncJson, so the next OnSimTime treats the payload
        /// as changed and resends it in full.
        /// </summary>
        private async Task SendSyncAsync(string call)
        {
            string r = await EvalAsync("(window.bim4d && window.bim4d.cam) ? " + call + " : null");
            if (r != "true") _syncJson = null;
        }

        /// <summary>
        /// Acts only on a real change of the schedule's play state. Starting play while armed
        /// begins a 4D recording with the armed size at 30 fps; pausing or ending during a 4D
        /// recording saves it.
        /// </summary>
        public void OnSimPlayingChanged(bool playing)
        {
            if (_simPlaying == playing) return;
            _simPlaying = playing;

            if (playing && _recordState == CameraRecordState.Armed4D && !string.IsNullOrEmpty(_recPath))
            {
                _ = StartRecordingAsync(_recPath, CameraRecordMode.FourD, null, _armedW, _armedH, 30, true);
                return;
            }
            if (!playing && _recordState == CameraRecordState.Recording && _recMode == CameraRecordMode.FourD)
                _ = StopRecordingAsync();
        }

        /// <summary>
        /// Maps a simulation date to an animation fraction 0..1 through a piecewise-linear curve of
        /// (day, animation seconds) points, from (0,0) through valid anchors to (span, total). For
        /// example, holds and transitions giving keyframe times 0, 6, 10 with total 10, span 100
        /// days and an anchor at day 30 on the middle frame: day 15 maps to 3 s (0.3), day 65 to 6
        /// + 4 × 35/70 = 8 s (0.8).
        /// </summary>
        public static double MapSimToAnimation(IReadOnlyList<SetItem> frames, DateTime simDate,
            DateTime projectStart, DateTime projectEnd)
        {
            int n = frames.Count;
            if (n == 0) return 0;

            var time = new double[n];
            double acc = 0;
            for (int i = 0; i < n; i++)
            {
                // The first frame's transition is never counted, so the timeline starts at the
                // first frame's hold.
                if (i > 0) acc += Math.Max(0, frames[i].TransitionSec);
                time[i] = acc;
                acc += Math.Max(0, frames[i].HoldSec);
            }
            double total = acc;
            // A zero-length animation or an empty or reversed project range maps to 0.
            if (total <= 0) return 0;

            double span = (projectEnd - projectStart).TotalDays;
            if (span <= 0) return 0;

            var pts = new List<(double d, double t)> { (0, 0) };
            for (int i = 0; i < n; i++)
            {
                DateTime? a = frames[i].AnchorDate;
                if (a == null) continue;
                // Anchors are counted from midnight of the project start date, while simDate below
                // is counted from projectStart itself.
                double d = (a.Value - projectStart.Date).TotalDays;
                // An anchor is kept only if its day is strictly after the previous point and
                // before the span end, and its frame time is not earlier than the previous point's
                // time. Out-of-order anchors are skipped, so the curve never runs backwards.
                if (d <= pts[^1].d || d >= span || time[i] < pts[^1].t) continue;
                pts.Add((d, time[i]));
            }
            pts.Add((span, total));

            // Dates before the start or after the end clamp to the first or last point, giving 0
            // and 1.
            double day = Math.Clamp((simDate - projectStart).TotalDays, 0, span);
            double t2 = total;
            for (int k = 1; k < pts.Count; k++)
            {
                if (day <= pts[k].d)
                {
                    (double d0, double t0) = pts[k - 1];
                    (double d1, double t1) = pts[k];
                    double seg = d1 - d0;
                    // A zero-length segment yields its end time instead of dividing by zero.
                    t2 = seg > 0 ? t0 + (t1 - t0) * (day - d0) / seg : t1;
                    break;
                }
            }
            return Math.Clamp(t2 / total, 0, 1);
        }

        #region Recording

        private async Task<string> GetRecorderMimeAsync() =>
            ReadJsString(await CamAsync("recMime()"));

        /// <summary>
        /// For example, "video/mp4;codecs=avc1" gives ".mp4"; any other MIME gives ".webm".
        /// </summary>
        private static string ExtForMime(string mime) =>
            mime.StartsWith("video/mp4", StringComparison.OrdinalIgnoreCase) ? ".mp4" : ".webm";

        /// <summary>
        /// Replaces each character that is not allowed in file names with '_' and trims the result.
        /// For example, "Tầng 1/2: View" becomes "Tầng 1_2_ View", and a null or blank name becomes
        /// "Video".
        /// </summary>
        private static string SafeFileName(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            string s = new string((name ?? "")
                .Select(c => bad.Contains(c) ? '_' : c)
                .ToArray()).Trim();
            return string.IsNullOrEmpty(s) ? "Video" : s;
        }

        private static string _lastVideoFolder;
        /// <summary>
        /// The filter offers only the extension the recorder will produce. The chosen folder is
        /// remembered for the next video; Cancel returns null.
        /// </summary>
        private static string AskSavePath(string suggestedName, string ext)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Lưu video",
                FileName = SafeFileName(suggestedName) + ext,
                DefaultExt = ext,
                AddExtension = true,
                OverwritePrompt = true,
                Filter = ext == ".mp4" ? "Video MP4 (*.mp4)|*.mp4" : "Video WebM (*.webm)|*.webm",
                InitialDirectory = _lastVideoFolder
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            };
            if ((System.Windows.Application.Current?.MainWindow is { } owner
                    ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != true)
                return null;
            _lastVideoFolder = Path.GetDirectoryName(dlg.FileName);
            return dlg.FileName;
        }

        /// <summary>
        /// Checks run in this order: no image export running, no recording active, viewer bridge
        /// ready, recorder MIME available; then the save dialog. Any failure or Cancel returns
        /// null, and nothing is started in the viewer.
        /// </summary>
        private async Task<string> PrepareRecordingAsync(string suggestedName)
        {
            if (_imageBusy)
            {
                Status("Đang xuất ảnh, đợi xong rồi ghi video.");
                return null;
            }
            if (_recordState != CameraRecordState.Idle)
            {
                Status("Đang ghi 1 video khác, hãy dừng lượt đó trước.");
                return null;
            }
            if (!await IsViewerReadyAsync())
            {
                BTMessage.Show("3D Viewer chưa sẵn sàng. Hãy mở mô hình trước khi ghi video.",
                    MessageInfo.Warning, MessageButtons.OK);
                return null;
            }
            string mime = await GetRecorderMimeAsync();
            if (string.IsNullOrEmpty(mime))
            {
                BTMessage.Show("Trình hiển thị 3D (WebView2) trên máy này không hỗ trợ ghi video.\n\nHãy cập nhật Microsoft Edge WebView2 Runtime rồi thử lại.",
                    MessageInfo.Warning, MessageButtons.OK);
                return null;
            }
            return AskSavePath(suggestedName, ExtForMime(mime));
        }

        /// <summary>
        /// Index 2 selects the Full HD row, and frame-by-frame export starts switched on.
        /// </summary>
        private static int _exportResIndex = 2;
        private static bool _exportFrames = true;
        /// <summary>
        /// The first row has width and height 0, which StartRecordingAsync passes through unchanged
        /// and which gives the lowest slow factor.
        /// </summary>
        public static readonly IReadOnlyList<(string Label, int Width, int Height)> ExportResolutions =
        [
            ("Theo khung 3D đang thấy", 0, 0),
            ("HD 1280 × 720", 1280, 720),
            ("Full HD 1920 × 1080", 1920, 1080),
            ("2K 2560 × 1440", 2560, 1440),
            ("4K 3840 × 2160", 3840, 2160)
        ];

        /// <summary>
        /// Rows are read by index: MsaaSamples, ShadowScale and ShadowBlurFrac go into the viewer's
        /// quality options for frame-by-frame video.
        /// </summary>
        public static readonly IReadOnlyList<(string Label, int MsaaSamples, double ShadowScale, double ShadowBlurFrac)> ExportQualities =
        [
            ("Thường", 1, 0, 0),
            ("Đẹp (cạnh mịn, góc tối)", 8, 0.35, 0.6),
            ("Rất đẹp (cạnh mịn, bóng mềm, góc tối)", 16, 0.8, 0.75)
        ];

        /// <summary>
        /// Index 2 selects the 4K row for still images.
        /// </summary>
        private static int _imageResIndex = 2;
        public static readonly IReadOnlyList<(string Label, int Width, int Height)> ImageResolutions =
        [
            ("Full HD 1920 × 1080", 1920, 1080),
            ("2K 2560 × 1440", 2560, 1440),
            ("4K 3840 × 2160", 3840, 2160),
            ("8K 7680 × 4320", 7680, 4320)
        ];

        private static int _imageQuality = 2;
        public static readonly IReadOnlyList<(string Label, int MsaaSamples, double ShadowScale, double ShadowBlurFrac)> ImageQualities =
        [
            ("Thường", 1, 0, 0),
            ("Đẹp (cạnh mịn, góc tối)", 16, 0.35, 0.6),
            ("Rất đẹp (cạnh mịn, bóng mềm, góc tối)", 32, 0.8, 0.75)
        ];

        /// <summary>
        /// Row 0 carries a null option, which is sent as a null grade; the other rows are anonymous
        /// objects serialized as-is into the viewer options.
        /// </summary>
        public static readonly IReadOnlyList<(string Label, object Opt)> ExportGrades =
        [
            ("Màu như vùng 3D", null),
            ("Trung tính (giữ màu, dịu chỗ cháy sáng)",
                new { tone = "soft", shoulder = 0.6, exposure = 1.0, contrast = 1.0, saturation = 1.0, warmth = 0.0, vignette = 0.08 }),
            ("Phim ấm, rõ nét",
                new { tone = "soft", shoulder = 0.6, exposure = 1.0, contrast = 1.08, saturation = 1.12, warmth = 0.03, vignette = 0.2 }),
            ("Phim dịu",
                new { tone = "agx", shoulder = 0.0, exposure = 1.0, contrast = 1.05, saturation = 1.1, warmth = 0.0, vignette = 0.15 })
        ];

        /// <summary>
        /// Row 0 means no blur. Other rows send their sample count and amount, and only in
        /// frame-by-frame recording.
        /// </summary>
        public static readonly IReadOnlyList<(string Label, int Samples, double Amount)> ExportBlurs =
        [
            ("Không", 0, 0),
            ("Nhẹ", 4, 0.35),
            ("Rõ, như máy quay phim", 8, 0.5)
        ];

        /// <summary>
        /// Exports an animation as video. Order: at least 2 keyframes, choose a path, load with
        /// looping off, open the 4D drive if needed, stop and rewind, optionally step through
        /// environment states, rewind again, start recording, wait 400 ms of video, then play from
        /// the start. The recording ends by itself at the animation's end.
        /// </summary>
        public async Task ExportAnimationAsync(SetItem anim)
        {
            if (anim == null || anim.Type != SetType.Animation) return;
            if (GetKeyframes(anim).Count < 2)
            {
                BTMessage.Show("Diễn hoạt cần ít nhất 2 khung hình để xuất video.",
                    MessageInfo.Warning, MessageButtons.OK);
                return;
            }

            string path = await PrepareRecordingAsync(anim.Name);
            if (path == null) return;

            if (!await PrepareAsync(anim, loopOverride: false))
            {
                Status("3D Viewer chưa sẵn sàng.");
                return;
            }

            // Passing true marks a 4D panel opened here, so RestoreDrivePanel closes it when the
            // export ends.
            TimeLinerVM vm = DrivesSchedule(anim) ? await EnsureDrive4DAsync(forExport: true) : null;

            // Drive is turned off before the pre-roll seeks so they do not move the 4D schedule.
            await CamAsync("drive(false)");
            await CamAsync("stop(true)");

            // For environment animations with at least one keyframe env, the viewer is sought
            // through 0.2, 0.4, 0.6, 0.8 and 1.0 with 150 ms pauses before recording starts.
            if (anim.EnvAnim && GetKeyframes(anim).Any(k => k.HasEnv))
            {
                Status("Chuẩn bị ngày giờ, thời tiết cho video...");
                foreach (double u in new[] { 0.2, 0.4, 0.6, 0.8, 1.0 })
                {
                    await CamAsync("seek(" + N(u) + ")");
                    await Task.Delay(150);
                }
            }
            // Drive is restored and the camera rewound; with a schedule attached, the code then
            // waits up to 20 s for the viewer's 4D busy flag to clear.
            await CamAsync("drive(" + (vm != null ? "true" : "false") + ")");
            await CamAsync("seek(0)");
            if (vm != null)
            {
                Status("Đưa mô hình về ngày giờ 4D của khung đầu...");
                await Task.Delay(200);
                await WaitViewer4DIdleAsync(20000);
            }
            await Task.Delay(250);

            // The stored index is clamped again before the lookup, since the static field can be
            // changed without a bound check from the instance setter path.
            var res = ExportResolutions[Math.Clamp(_exportResIndex, 0, ExportResolutions.Count - 1)];
            if (!await StartRecordingAsync(path, CameraRecordMode.Animation, anim.Name,
                    res.Width, res.Height, 30, hud4d: true, frames: _exportFrames))
            {
                // A failed recording start also closes a 4D panel opened for this export.
                RestoreDrivePanel();
                return;
            }

            await WaitVideoAsync(400);
            // Playback starts only after 400 ms of recorded video, so the first frames show the
            // starting view; if play() fails the recording is cancelled.
            string play = await CamAsync("play(true)");
            if (play != "true")
            {
                Status("Không chạy được diễn hoạt, đã huỷ ghi.");
                await CancelRecordingAsync();
            }
        }

        /// <summary>
        /// Makes sure the primary TimeLiner definition is open in the 4D panel and returns its live
        /// view model, or null when there is no definition or it never comes up. On success it
        /// stores the model for OnCamSim.
        /// </summary>
        private async Task<TimeLinerVM> EnsureDrive4DAsync(bool forExport)
        {
            TimeLinerDefinition def = null;
            try { def = TimeLinerService.Instance.PrimaryDefinition; }
            catch { }
            if (def == null)
            {
                Status("Dự án chưa có tiến độ 4D, diễn hoạt chỉ chạy camera.");
                return null;
            }

            IfcViewerPanel viewer = IfcViewerPanel.Current;
            bool already = false;
            if (viewer is { } v)
            {
                var pnl = v.FindName("Panel4D") as FrameworkElement;
                var cb = v.FindName("CbbTimeLiner") as System.Windows.Controls.ComboBox;
                // The panel counts as already open only when it is visible and its combo box has
                // this definition selected.
                already = pnl != null && pnl.Visibility == Visibility.Visible
                          && cb?.SelectedValue as string == def.Id;
                if (!already)
                {
                    try
                    {
                        v.Open4DPanel(def.Id);
                        // Only a panel opened here for an export is marked, so RestoreDrivePanel
                        // does not close a panel the user opened.
                        if (forExport) _drivePanelForExport = true;
                    }
                    catch (Exception) { }
                }
            }

            TimeLinerVM vm = null;
            // Polls every 100 ms, up to 50 times (about 5 seconds), for the live view model; a
            // newly opened panel then gets an extra 300 ms.
            for (int i = 0; i < 50 && vm == null; i++)
            {
                await Task.Delay(100);
                vm = TimeLinerVM.TryGetLive(def.Id);
            }
            if (!already) await Task.Delay(300);

            if (vm == null)
            {
                Status("Chưa mở được tiến độ 4D, diễn hoạt chỉ chạy camera. Mở bảng ⏱ 4D dưới vùng 3D rồi thử lại.");
                return null;
            }
            // The schedule's own playback is paused so the camera animation alone drives the
            // simulation date.
            if (vm.IsSimPlaying) vm.IsSimPlaying = false;
            _driveVm = vm;
            return vm;
        }

        private TimeLinerVM _driveVm;
        private bool _drivePanelForExport;
        private double _driveRate;
        private DateTime _driveLastAt = DateTime.MinValue;

        /// <summary>
        /// Applies a "camSim" message from the driving animation to the TimeLiner: converts the OLE
        /// date in "day", sets SimDate and forwards the clock to AnimationService. Messages for
        /// another animation, with a non-finite day, or arriving while the schedule plays on its
        /// own are ignored.
        /// </summary>
        private void OnCamSim(JsonElement msg)
        {
            TimeLinerVM vm = _driveVm;
            if (vm == null || _loadedAnim == null) return;
            if ((msg.TryGetProperty("id", out JsonElement ig) ? ig.GetString() : null) != _loadedAnim.Id) return;
            if (!msg.TryGetProperty("day", out JsonElement dd) || !dd.TryGetDouble(out double day) || !double.IsFinite(day))
                return;
            double rate = msg.TryGetProperty("rate", out JsonElement rr) && rr.TryGetDouble(out double rv) && double.IsFinite(rv) ? rv : 0;
            bool playing = msg.TryGetProperty("playing", out JsonElement pg) && pg.ValueKind == JsonValueKind.True;
            if (vm.IsSimPlaying) return;
            DateTime date;
            try { date = DateTime.FromOADate(day); }
            catch { return; }

            // The rate and time of the last message feed FormatSimDate; negative rates are stored
            // as their absolute value but forwarded as 0.
            _driveRate = Math.Abs(rate);
            _driveLastAt = DateTime.Now;
            try
            {
                // SimDate is written only when it differs, so a repeated date raises no change.
                if (vm.SimDate != date) vm.SimDate = date;
                AnimationService.Instance.OnSimClock(date, Math.Max(0, rate), playing, force: true, vm: vm);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows hours and minutes only while the camera drove the schedule in the last 3 seconds
        /// at a rate below 2; otherwise only the date is shown. For example, rate 0.5 a second ago
        /// gives "05/03/2025 14:30".
        /// </summary>
        public string FormatSimDate(DateTime date)
        {
            bool rush = (DateTime.Now - _driveLastAt).TotalSeconds < 3 && _driveRate < 2;
            return date.ToString(rush ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Waits 80 ms, then polls the busy flag every 50 ms until it clears or timeoutMs passes. A
        /// timeout returns quietly without an error.
        /// </summary>
        private async Task WaitViewer4DIdleAsync(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            await Task.Delay(80);
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (!await IsViewer4DBusyAsync()) return;
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Undoes EnsureDrive4DAsync's export setup only when the panel was opened for an export:
        /// forgets the view model, turns drive off and closes the 4D panel.
        /// </summary>
        private void RestoreDrivePanel()
        {
            if (!_drivePanelForExport) return;
            _drivePanelForExport = false;
            _driveVm = null;
            _ = CamAsync("drive(false)");
            try { IfcViewerPanel.Current?.Close4DPanel(); }
            catch { }
        }

        /// <summary>
        /// One button for 4D recording. While armed it disarms, while recording it stops and saves,
        /// and while saving it does nothing. From idle it picks a path and starts at once if the
        /// schedule is already playing, otherwise it arms and waits for OnSimPlayingChanged.
        /// </summary>
        public async Task ToggleRecord4DAsync()
        {
            if (_recordState == CameraRecordState.Armed4D)
            {
                RecordState = CameraRecordState.Idle;
                _recPath = null;
                UpdateRecordText();
                Status("Đã huỷ ghi video 4D.");
                return;
            }
            if (_recordState == CameraRecordState.Recording)
            {
                await StopRecordingAsync();
                return;
            }
            if (_recordState == CameraRecordState.Saving) return;

            string path = await PrepareRecordingAsync("Mo phong 4D " + DateTime.Now.ToString("yyyy-MM-dd HHmm"));
            if (path == null) return;
            // The resolution is read when the button is pressed and kept in _armedW and _armedH,
            // so later changes do not affect an armed recording.
            var res = ExportResolutions[Math.Clamp(_exportResIndex, 0, ExportResolutions.Count - 1)];
            _armedW = res.Width;
            _armedH = res.Height;

            if (_simPlaying)
                await StartRecordingAsync(path, CameraRecordMode.FourD, null, width: _armedW, height: _armedH,
                    fps: 30, hud4d: true);
            else
            {
                _recPath = path;
                RecordState = CameraRecordState.Armed4D;
                UpdateRecordText();
                Status("Sẵn sàng ghi video 4D: bấm Play ở bảng \"⏱ 4D\" ngay dưới vùng 3D (tab 3D View) để bắt đầu; Pause hoặc chạy hết sẽ tự lưu video.");
            }
        }

        private int _armedW;
        private int _armedH;
        private bool _lastFrames;

        public bool LastRecordFrameByFrame => _lastFrames;

        /// <summary>
        /// Starts a recording in the viewer and enters the Recording state. Frame-by-frame mode is
        /// used only when requested and the probe succeeds. Quality and blur are sent only in that
        /// mode. The file extension follows the MIME the recorder reports.
        /// </summary>
        private async Task<bool> StartRecordingAsync(string path, CameraRecordMode mode, string caption,
            int width = 0, int height = 0, int fps = 30, bool hud4d = true, bool frames = false)
        {
            // For example, fps 120 becomes 60 and fps 5 becomes 10.
            fps = Math.Clamp(fps, 10, 60);
            long pixels = (long)Math.Max(0, width) * Math.Max(0, height);
            // The slow factor follows the pixel count: 1920×1080 = 2,073,600 gives 1.5, 2560×1440
            // = 3,686,400 gives 2.0, 3840×2160 = 8,294,400 gives 3.0, and a 0×0 size gives 1.5.
            double slow = pixels > 4_000_000 ? 3.0
                : pixels > 2_100_000 ? 2.0
                : 1.5;
            var opt = new
            {
                fps,
                baseWidth = 1920,
                baseHeight = 1080,
                width = Math.Max(0, width),
                height = Math.Max(0, height)
            };

            // When the probe fails, recording falls back to real time and the status line says so.
            bool useFrames = frames && await ProbeFramesAsync(opt);
            if (frames && !useFrames)
                Status("Máy chưa mã hoá được video từng khung ở cỡ này, ghi theo thời gian thực.");

            var start = new
            {
                fps,
                baseWidth = 1920,
                baseHeight = 1080,
                width = Math.Max(0, width),
                height = Math.Max(0, height),
                hud4d,
                caption,
                author = "GalvoFen",
                frames = useFrames,
                slow,
                quality = useFrames && (_exportQuality > 0 || _exportGrade > 0)
                    ? new
                    {
                        msaa = ExportQualities[_exportQuality].MsaaSamples,
                        shadowScale = ExportQualities[_exportQuality].ShadowScale,
                        grade = ExportGrades[_exportGrade].Opt,
                        shadowBlurFrac = ExportQualities[_exportQuality].ShadowBlurFrac
                    }
                    : null,
                blur = useFrames && _exportBlur > 0
                    ? new { samples = ExportBlurs[_exportBlur].Samples, amount = ExportBlurs[_exportBlur].Amount }
                    : null
            };
            // Stored before recStart so LastRecordFrameByFrame reports the mode chosen for this
            // attempt.
            _lastFrames = useFrames;
            string mime = ReadJsString(await CamAsync("recStart(" + Js(start) + ")"));
            // An empty or missing MIME means the viewer refused to start; the state returns to
            // Idle and the armed path is dropped.
            if (string.IsNullOrEmpty(mime))
            {
                RecordState = CameraRecordState.Idle;
                _recPath = null;
                UpdateRecordText();
                BTMessage.Show(
                    "Không bắt đầu ghi video được (WebView2 từ chối MediaRecorder).",
                    MessageInfo.Error, MessageButtons.OK);
                return false;
            }

            // For example, a chosen "clip.webm" with an MP4 recorder is saved as "clip.mp4".
            string ext = ExtForMime(mime);
            if (!string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase))
                path = Path.ChangeExtension(path, ext);

            _recPath = path;
            _recMode = mode;
            _recStarted = DateTime.Now;
            // RecordState is set before the timer starts and the text refreshes, so the first text
            // already shows the Recording state.
            RecordState = CameraRecordState.Recording;
            _recTimer.Start();
            UpdateRecordText();
            Status(mode switch
            {
                CameraRecordMode.FourD => "Đang ghi video mô phỏng 4D...",
                CameraRecordMode.Export4D => "Đang xuất video mô phỏng 4D (TimeLiner)...",
                _ => useFrames && (_exportQuality > 0 || _exportGrade > 0 || _exportBlur > 0)
                    ? "Đang ghi video diễn hoạt chất lượng cao (mỗi khung hình vẽ nhiều lượt nên lâu hơn, video vẫn đúng tốc độ)..."
                    : useFrames
                    ? "Đang ghi video diễn hoạt từng khung (camera chạy chậm hơn bình thường, video vẫn đúng tốc độ)..."
                    : "Đang ghi video diễn hoạt..."
            });
            return true;
        }

        /// <summary>
        /// Same checks and dialog as the other recordings, for callers outside this class.
        /// </summary>
        public Task<string> PrepareExport4DAsync(string suggestedName) =>
            PrepareRecordingAsync(suggestedName);

        /// <summary>
        /// Without a frames argument this overload records in real time.
        /// </summary>
        public Task<bool> StartExport4DAsync(string path, int width, int height, int fps, bool hud4d, string caption) =>
            StartRecordingAsync(path, CameraRecordMode.Export4D, caption, width, height, fps, hud4d);

        public Task<bool> StartExport4DAsync(string path, int width, int height, int fps, bool hud4d, string caption, bool frames) =>
            StartRecordingAsync(path, CameraRecordMode.Export4D, caption, width, height, fps, hud4d, frames);

        /// <summary>
        /// Missing bridge or busy4d function counts as not busy.
        /// </summary>
        public async Task<bool> IsViewer4DBusyAsync() =>
            await EvalAsync("(window.bim4d && window.bim4d.cam && window.bim4d.cam.busy4d) ? " +
                            "window.bim4d.cam.busy4d() : false") == "true";

        public async Task<CameraViewerInfo> GetViewerInfoAsync()
        {
            string json = await EvalAsync(
                "(window.bim4d && window.bim4d.cam && window.bim4d.cam.info) ? window.bim4d.cam.info() : null");
            if (json == null) return null;
            try { return JsonSerializer.Deserialize<CameraViewerInfo>(json, JsonOpts); }
            catch { return null; }
        }

        /// <summary>
        /// Lets 600 ms of video follow the last frame, then saves only if the animation recording
        /// is still active, so an earlier manual stop is not repeated.
        /// </summary>
        private async Task FinishAnimationRecordingAsync()
        {
            await WaitVideoAsync(600);
            if (_recordState == CameraRecordState.Recording && _recMode == CameraRecordMode.Animation)
                await StopRecordingAsync();
        }

        /// <summary>
        /// Saves the active recording. It enters Saving, asks the viewer to stop, waits up to 120 s
        /// for "camRecReady", pulls the video in chunks into a ".part" file, checks the size and
        /// moves it into place. Any failure cancels the viewer's recording and returns to Idle; an
        /// armed state is simply cleared.
        /// </summary>
        public async Task StopRecordingAsync()
        {
            if (_recordState == CameraRecordState.Armed4D)
            {
                RecordState = CameraRecordState.Idle;
                _recPath = null;
                UpdateRecordText();
                return;
            }
            if (_recordState != CameraRecordState.Recording) return;

            string path = _recPath;
            CameraRecordMode mode = _recMode;
            // Saving keeps ToggleRecord4DAsync and the start checks from acting while the file is
            // written.
            RecordState = CameraRecordState.Saving;
            _recTimer.Stop();
            RecordText = "Đang lưu video...";

            // RunContinuationsAsynchronously keeps the rest of this method from running inside
            // OnWebMessage when the message completes the wait.
            var tcs = new TaskCompletionSource<JsonElement?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Installed before recStop is called, so a "camRecReady" that arrives right away is
            // not dropped.
            _recReadyTcs = tcs;
            string tmp = null;
            try
            {
                // An animation recording is paused before stopping so the viewer does not keep
                // playing after the recording ends.
                if (_recMode == CameraRecordMode.Animation && IsPlaying) await CamAsync("pause()");

                string result = await CamAsync("recStop()");
                if (result != "true")
                    throw new InvalidOperationException("Viewer không còn lượt ghi nào (có thể trang 3D vừa nạp lại).");

                Task done = tcs.Task;
                Task timeout = Task.Delay(120_000);
                Task first = await Task.WhenAny(done, timeout);
                // A null result, as set by ResetForProjectChange, is treated like a timeout.
                if (first != done || tcs.Task.Result is not JsonElement ready)
                    throw new TimeoutException("Quá thời gian chờ viewer hoàn tất video.");

                if (!(ready.TryGetProperty("ok", out JsonElement okEl) && okEl.ValueKind == JsonValueKind.True))
                {
                    string why = ready.TryGetProperty("message", out JsonElement em) ? em.GetString() : null;
                    throw new InvalidOperationException(why ?? "Viewer không tạo được file video.");
                }
                // A missing or non-integer size reads as 0 and aborts as an empty video.
                long size = ready.TryGetProperty("size", out JsonElement sEl) && sEl.TryGetInt64(out long s) ? s : 0;
                if (size <= 0)
                    throw new InvalidOperationException("Video rỗng (0 byte).");

                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException("Chưa có đường dẫn lưu video.");
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                tmp = path + ".part";
                const int chunk = 6 * 1024 * 1024;
                long written = 0;
                await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    for (int i = 0; ; i++)
                    {
                        string b64 = ReadJsString(await CamAsync($"recChunk({i},{chunk})"));
                        if (b64 == null)
                            throw new InvalidOperationException("Mất dữ liệu video giữa chừng (viewer vừa nạp lại?).");
                        if (b64.Length == 0) break;
                        byte[] bytes = Convert.FromBase64String(b64);
                        await fs.WriteAsync(bytes);
                        written += bytes.Length;
                        // For example, 12,582,912 of 50,000,000 bytes shows 25%; Math.Min caps the
                        // display at 100.
                        RecordText = $"Đang lưu video... {Math.Min(100, written * 100 / size)}%";
                    }
                }
                if (written != size)
                    throw new InvalidOperationException($"Video lưu thiếu dữ liệu ({written:N0}/{size:N0} byte).");

                File.Move(tmp, path, overwrite: true);
                tmp = null;
                await CamAsync("recClear()");

                RecordState = CameraRecordState.Idle;
                _recPath = null;
                UpdateRecordText();
                Status($"Đã lưu video: {Path.GetFileName(path)} ({size / 1024.0 / 1024.0:0.0} MB)");

                if (BTMessage.Show("Đã lưu video:\n" + path + "\n\nMở thư mục chứa video?",
                        MessageInfo.Success, MessageButtons.YesNo, "Xuất video") == MessageResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                        {
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                if (tmp != null) { try { File.Delete(tmp); } catch { } }
                try { await CamAsync("recCancel()"); } catch { }
                RecordState = CameraRecordState.Idle;
                _recPath = null;
                UpdateRecordText();
                BTMessage.ShowError("Không lưu được video.\n\n" + ex.Message, ex, "Xuất video");
            }
            finally
            {
                // Clears the shared wait only if no newer stop has replaced it.
                if (ReferenceEquals(_recReadyTcs, tcs)) _recReadyTcs = null;
                // Animation exports close a 4D panel they opened, on success or failure.
                if (mode == CameraRecordMode.Animation) RestoreDrivePanel();
            }
        }

        /// <summary>
        /// Drops the recording without saving. The viewer is told to cancel only while recording or
        /// saving; an armed state just returns to Idle.
        /// </summary>
        public async Task CancelRecordingAsync()
        {
            _recTimer.Stop();
            if (_recordState == CameraRecordState.Recording || _recordState == CameraRecordState.Saving)
                await CamAsync("recCancel()");
            bool wasAnim = _recMode == CameraRecordMode.Animation;
            RecordState = CameraRecordState.Idle;
            _recPath = null;
            UpdateRecordText();
            if (wasAnim) RestoreDrivePanel();
        }

        /// <summary>
        /// Returns every piece of recording, preview and sync state to its initial values when the
        /// project changes, and tells the viewer to cancel recording and stop driving.
        /// </summary>
        public void ResetForProjectChange()
        {
            _recTimer.Stop();
            // Completing with null wakes a pending StopRecordingAsync, which then reports a
            // timeout instead of waiting the full 120 s.
            _recReadyTcs?.TrySetResult(null);
            _recReadyTcs = null;
            _recPath = null;
            RecordState = CameraRecordState.Idle;
            UpdateRecordText();

            _loadedAnim = null;
            _loadedAnimJson = null;
            OnPropertyChanged(nameof(LoadedAnimation));
            _syncJson = null;
            _syncAnimId = null;
            _simPlaying = false;
            _lastSimDate = null;
            OnPropertyChanged(nameof(HasSimDate));
            _driveVm = null;
            _drivePanelForExport = false;
            _driveLastAt = DateTime.MinValue;
            // Guarded so resetting PlayProgress does not send a seek to a viewer that may hold a
            // different project.
            _updatingFromJs = true;
            try { IsPlaying = false; PlayTime = 0; PlayTotal = 0; PlayProgress = 0; }
            finally { _updatingFromJs = false; }
            _ = CamAsync("recCancel()");
            _ = CamAsync("drive(false)");
        }

        #endregion
    }
}
