/*
 * Builds a borderless window inside Rhino that captures the viewport and then either renders the
 * capture through StudioClient or, in Form Finding mode, lets the user drag a region and generate
 * variations of it through FluxClient. _fullCapturePng holds the untouched capture, while
 * _workingBitmap is what the canvas paints; renders, composites and resets replace it. A capture
 * has to come first: Render mode sends the full capture (or fresh named-view captures when several
 * cameras are picked), and Form Finding needs a dragged selection whose crop becomes _croppedJpeg.
 * Background work runs through Task.Run and returns to the UI through Application.Instance.Invoke.
 * After a form-finding run, a separate cancellable loop replays the variations into the selection
 * every 500 ms until something stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace SelroRo
{
    /// <summary>
    /// Nearly all state lives in instance fields used on the UI thread; _ffResults is the
    /// exception, since the form-finding callback appends to it from a worker thread under a lock.
    /// </summary>
    public class StudioPanel : Form
    {
        // ─── State ────────────────────────────────────────────────────────
        private Bitmap _workingBitmap;   // current canvas (possibly composited)
        /// <summary>
        /// Only OnCapture assigns this, so renders and composites never replace it. Reset, cropping
        /// and each replay tick rebuild from these bytes, which keeps composited variations out of
        /// later runs.
        /// </summary>
        private byte[] _fullCapturePng;  // original full viewport capture (always kept)
        /// <summary>
        /// JPEG of the selection, cut from _fullCapturePng by CropAndStore. It is null whenever
        /// there is no usable selection, and Form Finding refuses to run while it is null.
        /// </summary>
        private byte[] _croppedJpeg;     // crop of selection (for form finding)
        /// <summary>
        /// Non-null only while a render or form-finding run is in flight. Both runs dispose it and
        /// set it to null in their finally blocks, and OnThemeChanged relies on that to keep Render
        /// disabled mid-run.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Selection endpoints in bitmap pixel space, already mapped by ViewToImage, not view
        /// coordinates. Start and end can be in any order, so every reader takes Min and Abs.
        /// </summary>
        private PointF _selStart, _selEnd;
        /// <summary>
        /// _isDragging is true between mouse down and mouse up. _hasSelection becomes true only
        /// after a release that passes the 8 px check. The paint handler draws the overlay when
        /// either flag is set.
        /// </summary>
        private bool _isDragging, _hasSelection;
        /// <summary>
        /// Filled by the FluxClient ready callback as each image arrives, and exported by Save in
        /// Form Finding mode. It is cleared on capture, on reset and at the start of each new run.
        /// </summary>
        private readonly List<byte[]> _ffResults = new List<byte[]>();  // all 4 FF variation PNGs
        /// <summary>
        /// Kept alongside the results so exported file names use the studio of the run, not
        /// whatever the dropdown shows at save time.
        /// </summary>
        private string _ffStudio = "";                                   // studio used for last FF run
        /// <summary>
        /// Separate from _cts so the replay loop can be cancelled whether or not a run is active.
        /// StopFormFindingLoop cancels it, disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource _ffLoopCts;                       // controls the replay loop

        // ─── Controls ─────────────────────────────────────────────────────
        private readonly Drawable _imageView;
        /// <summary>
        /// Where the bitmap was last drawn inside _imageView, in view pixels. ViewToImage inverts
        /// this mapping to turn mouse positions into bitmap pixels. It stays empty until the first
        /// paint that has a bitmap.
        /// </summary>
        private RectangleF _paintRect = RectangleF.Empty;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;
        private readonly DropDown _ratioDropDown, _themeDropDown;
        private readonly DropDown _studioDropDown, _renderStyleDropDown;
        /// <summary>
        /// Visible only in the Render theme; OnThemeChanged toggles it.
        /// </summary>
        private Panel _renderStyleBar;   // hidden in Form Finding mode
        private TextArea _promptBox;
        private Button _refImageBtn;
        private Label _refImageLabel;
        private Panel _refImageBar;
        /// <summary>
        /// Reference image, re-encoded as JPEG by OnUploadRef. Style Transfer renders refuse to
        /// start while it is null or empty.
        /// </summary>
        private byte[] _referenceImageJpeg;
        private Button _camerasBtn;

        // Camera selection
        private readonly List<string> _cameraNames = new List<string>();
        private readonly List<CheckBox> _cameraChecks = new List<CheckBox>();
        private StackLayout _cameraListLayout;
        /// <summary>
        /// Built once and reused as the Content of every new popup window, so checkbox states
        /// persist between openings.
        /// </summary>
        private Panel _cameraPopupContent;  // content panel shown inside popup window
        /// <summary>
        /// Non-null only while the popup is open. ToggleCameraPopup and the popup's own LostFocus
        /// handler both close it and reset this to null.
        /// </summary>
        private Form _cameraPopupWin;       // popup window reference
        private readonly Button _captureBtn, _clearSelBtn, _renderBtn, _cancelBtn, _resetBtn, _saveBtn;

        // ─── Lifecycle ────────────────────────────────────────────────────
        public StudioPanel()
        {
            // With no system frame, the window supplies its own minimise, maximise and close
            // buttons and handles dragging itself below.
            WindowStyle   = WindowStyle.None;
            Resizable     = true;
            MinimumSize   = new Size(920, 560);
            BackgroundColor = BgDeep;
            Size = new Size(1200, 720);
            // ── Custom title bar buttons
            var minBtn   = MakeWinBtn("─");
            var maxBtn   = MakeWinBtn("□");
            var closeBtn = MakeWinBtn("✕");
            var gearBtn  = MakeWinBtn("⚙");
            gearBtn.ToolTip = "API keys, prompts & custom styles";
            gearBtn.Click   += (s, e) => OpenSettings();
            closeBtn.TextColor = Color.FromArgb(255, 110, 110, 255);
            minBtn.Click   += (s, e) => Minimize();
            // Each click flips between the maximised and normal states.
            maxBtn.Click   += (s, e) => { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            closeBtn.Click += (s, e) => Close();

            // Logo — decoded from embedded PNG data
            ImageView logoView = null;
            // Any failure while building the logo is swallowed. logoView then stays null and the
            // title row shows only the text label.
            try {
                using (var ms = new System.IO.MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAPcAAAB+CAYAAAD4M4dDAAAACXBIWXMAAAsTAAALEwEAmpwYAAAJMmlUWHRYTUw6Y29tLmFkb2JlLnhtcAAAAAAAPD94cGFja2V0IGJlZ2luPSLvu78iIGlkPSJXNU0wTXBDZWhpSHpyZVN6TlRjemtjOWQiPz4gPHg6eG1wbWV0YSB4bWxuczp4PSJhZG9iZTpuczptZXRhLyIgeDp4bXB0az0iQWRvYmUgWE1QIENvcmUgOS4xLWMwMDEgNzkuYThkNDc1MywgMjAyMy8wMy8yMy0wODo1NjozNyAgICAgICAgIj4gPHJkZjpSREYgeG1sbnM6cmRmPSJodHRwOi8vd3d3LnczLm9yZy8xOTk5LzAyLzIyLXJkZi1zeW50YXgtbnMjIj4gPHJkZjpEZXNjcmlwdGlvbiByZGY6YWJvdXQ9IiIgeG1sbnM6eG1wTU09Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9tbS8iIHhtbG5zOnN0RXZ0PSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvc1R5cGUvUmVzb3VyY2VFdmVudCMiIHhtbG5zOnN0UmVmPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvc1R5cGUvUmVzb3VyY2VSZWYjIiB4bWxuczpkYz0iaHR0cDovL3B1cmwub3JnL2RjL2VsZW1lbnRzLzEuMS8iIHhtbG5zOnBob3Rvc2hvcD0iaHR0cDovL25zLmFkb2JlLmNvbS9waG90b3Nob3AvMS4wLyIgeG1sbnM6dGlmZj0iaHR0cDovL25zLmFkb2JlLmNvbS90aWZmLzEuMC8iIHhtbG5zOmV4aWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20vZXhpZi8xLjAvIiB4bWxuczp4bXA9Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC8iIHhtcE1NOkRvY3VtZW50SUQ9ImFkb2JlOmRvY2lkOnBob3Rvc2hvcDoyODY1NmIxZC0yOTI5LTYxNDctYmQ3MC01MDgxNjA3NWYwNjIiIHhtcE1NOkluc3RhbmNlSUQ9InhtcC5paWQ6ZjcwOGM3ZTYtZjgwYi1hOTQ3LTlhOWEtM2ZhZDg3MWFiYWQxIiB4bXBNTTpPcmlnaW5hbERvY3VtZW50SUQ9IkFGMzU3MTIwREQ5MTczRDgyQkMzNTI0NUZEQzZEOTgwIiBkYzpmb3JtYXQ9ImltYWdlL3BuZyIgcGhvdG9zaG9wOkNvbG9yTW9kZT0iMyIgdGlmZjpJbWFnZVdpZHRoPSIxMjA2IiB0aWZmOkltYWdlTGVuZ3RoPSI1MTUiIHRpZmY6UGhvdG9tZXRyaWNJbnRlcnByZXRhdGlvbj0iMiIgdGlmZjpTYW1wbGVzUGVyUGl4ZWw9IjMiIHRpZmY6WFJlc29sdXRpb249IjEvMSIgdGlmZjpZUmVzb2x1dGlvbj0iMS8xIiB0aWZmOlJlc29sdXRpb25Vbml0PSIxIiBleGlmOkV4aWZWZXJzaW9uPSIwMjMxIiBleGlmOkNvbG9yU3BhY2U9IjY1NTM1IiBleGlmOlBpeGVsWERpbWVuc2lvbj0iMTIwNiIgZXhpZjpQaXhlbFlEaW1lbnNpb249IjUxNSIgeG1wOkNyZWF0ZURhdGU9IjIwMjYtMDctMDlUMDE6MDM6NDgrMDM6MDAiIHhtcDpNb2RpZnlEYXRlPSIyMDI2LTA3LTA5VDAxOjA3OjQzKzAzOjAwIiB4bXA6TWV0YWRhdGFEYXRlPSIyMDI2LTA3LTA5VDAxOjA3OjQzKzAzOjAwIj4gPHhtcE1NOkhpc3Rvcnk+IDxyZGY6U2VxPiA8cmRmOmxpIHN0RXZ0OmFjdGlvbj0ic2F2ZWQiIHN0RXZ0Omluc3RhbmNlSUQ9InhtcC5paWQ6ZDNjNWU2NTgtY2NiMS0xZDQ2LWFiNDktMjYwZDNlMzM5Zjc1IiBzdEV2dDp3aGVuPSIyMDI2LTA3LTA5VDAxOjA3OjQzKzAzOjAwIiBzdEV2dDpzb2Z0d2FyZUFnZW50PSJBZG9iZSBQaG90b3Nob3AgMjQuNyAoV2luZG93cykiIHN0RXZ0OmNoYW5nZWQ9Ii8iLz4gPHJkZjpsaSBzdEV2dDphY3Rpb249ImNvbnZlcnRlZCIgc3RFdnQ6cGFyYW1ldGVycz0iZnJvbSBpbWFnZS9qcGVnIHRvIGltYWdlL3BuZyIvPiA8cmRmOmxpIHN0RXZ0OmFjdGlvbj0iZGVyaXZlZCIgc3RFdnQ6cGFyYW1ldGVycz0iY29udmVydGVkIGZyb20gaW1hZ2UvanBlZyB0byBpbWFnZS9wbmciLz4gPHJkZjpsaSBzdEV2dDphY3Rpb249InNhdmVkIiBzdEV2dDppbnN0YW5jZUlEPSJ4bXAuaWlkOmY3MDhjN2U2LWY4MGItYTk0Ny05YTlhLTNmYWQ4NzFhYmFkMSIgc3RFdnQ6d2hlbj0iMjAyNi0wNy0wOVQwMTowNzo0MyswMzowMCIgc3RFdnQ6c29mdHdhcmVBZ2VudD0iQWRvYmUgUGhvdG9zaG9wIDI0LjcgKFdpbmRvd3MpIiBzdEV2dDpjaGFuZ2VkPSIvIi8+IDwvcmRmOlNlcT4gPC94bXBNTTpIaXN0b3J5PiA8eG1wTU06RGVyaXZlZEZyb20gc3RSZWY6aW5zdGFuY2VJRD0ieG1wLmlpZDpkM2M1ZTY1OC1jY2IxLTFkNDYtYWI0OS0yNjBkM2UzMzlmNzUiIHN0UmVmOmRvY3VtZW50SUQ9IkFGMzU3MTIwREQ5MTczRDgyQkMzNTI0NUZEQzZEOTgwIiBzdFJlZjpvcmlnaW5hbERvY3VtZW50SUQ9IkFGMzU3MTIwREQ5MTczRDgyQkMzNTI0NUZEQzZEOTgwIi8+IDx0aWZmOkJpdHNQZXJTYW1wbGU+IDxyZGY6U2VxPiA8cmRmOmxpPjg8L3JkZjpsaT4gPHJkZjpsaT44PC9yZGY6bGk+IDxyZGY6bGk+ODwvcmRmOmxpPiA8L3JkZjpTZXE+IDwvdGlmZjpCaXRzUGVyU2FtcGxlPiA8L3JkZjpEZXNjcmlwdGlvbj4gPC9yZGY6UkRGPiA8L3g6eG1wbWV0YT4gPD94cGFja2V0IGVuZD0iciI/Ps2/QYEAAI5MSURBVHic3P13jGVZft8J/vnnnHN/JHf")))
                {
                    logoView = new ImageView { Image = new Bitmap(ms), Size = new Eto.Drawing.Size(34, 18) };
                }
            } catch { }

            var titleLabel = new Label
            {
                Text      = "STUDIO", Font = new Eto.Drawing.Font("Consolas", 9f, FontStyle.Bold),
                TextColor = TextPrimary, VerticalAlignment = VerticalAlignment.Center
            };
            var logoRow = new StackLayout { Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center, Spacing = 5,
                Items = { titleLabel } };
            // The logo, when it loaded, goes in front of the title text.
            if (logoView != null) logoRow.Items.Insert(0, logoView);
            // Title section styled as toolbar button (drag handled by custom handlers below)
            var titleSection = new Panel { Content = logoRow, ToolTip = "drag to move" };
            // A drag can start only from the title section. Move and up are also hooked on the
            // form, so a fast cursor that leaves the small title panel keeps moving the window.
            titleSection.MouseDown += WinDragStart;
            titleSection.MouseMove += WinDragMove;
            titleSection.MouseUp   += WinDragEnd;
            // Also track drag on the form itself for better fluency
            this.MouseMove += WinDragMove;
            this.MouseUp   += WinDragEnd;
            // Losing focus ends any drag, so the window does not jump on the next mouse move.
            this.LostFocus += (s, e) => { _winDragging = false; };

            // The middle argument is the initial index and the last is the width in pixels. Ratio
            // starts at index 1, which is 16:9 and 1365×768 in the RatioW/RatioH tables. Theme
            // starts at index 0, which is Render.
            _ratioDropDown       = MakeDD(RatioLabels,  1,  60);
            _themeDropDown       = MakeDD(ThemeLabels,  0, 106);
            // The studio and render-style lists include user-defined entries from StudioSettings.
            // RefreshStyleDropdowns rebuilds them after the settings dialog closes.
            _studioDropDown      = MakeDD(StudioSettings.AllFormStudios().ToArray(),     0, 110);
            _renderStyleDropDown = MakeDD(StudioSettings.AllRenderStyles().ToArray(), 0, 116);
            _themeDropDown.SelectedIndexChanged += OnThemeChanged;
            _renderStyleDropDown.SelectedIndexChanged += OnRenderStyleChanged;

            // Reference image upload button
            _refImageBtn = new Button
            {
                Text = "ref",
                BackgroundColor = Color.FromArgb(70, 44, 8, 255),
                TextColor = Color.FromArgb(255, 175, 45, 255),
                Font = new Eto.Drawing.Font("Consolas", 7f, FontStyle.Bold),
                Height = 24, Width = 34
            };
            _refImageLabel = new Label
            {
                Text = "none",
                Font = new Eto.Drawing.Font("Consolas", 6f, FontStyle.None),
                TextColor = Color.FromArgb(120, 90, 40, 255),
                VerticalAlignment = VerticalAlignment.Center
            };
            _refImageBtn.Click += OnUploadRef;

            // Hidden at start; UpdateRefVisibility shows it only for the Render theme combined
            // with the Style Transfer style.
            _refImageBar = new Panel
            {
                Visible = false,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 3,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { _refImageBtn, _refImageLabel }
                }
            };

            _renderStyleBar = new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { SLbl("RENDER"), _renderStyleDropDown, _refImageBar }
                }
            };

            _camerasBtn = MakeBtn("Cameras ▾", BgInput, 92);
            _camerasBtn.TextColor = TextPrimary;
            _camerasBtn.Click += (s, e) => ToggleCameraPopup();
            // Must run after _camerasBtn exists. It fills the camera list, and that refresh ends
            // in UpdateCameraBtn, which writes this button's text.
            BuildCameraPopup();

            // Free text that is read when a render or form-finding run starts and sent with the
            // request; a null Text is sent as an empty string.
            _promptBox = new TextArea { BackgroundColor = BgInput };
            _promptBox.TextColor = TextPrimary;
            _promptBox.Font = new Eto.Drawing.Font("Consolas", 8f);
            _promptBox.Height = 30;
            _promptBox.Wrap = true;

            var topBar = new Panel
            {
                BackgroundColor = BgBar,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 5,
                    Padding = new Padding(6, 4),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        titleSection, VDiv(),
                        SLbl("RATIO"),   _ratioDropDown, VDiv(),
                        SLbl("THEME"),   _themeDropDown, VDiv(),
                        SLbl("STUDIO"),  _studioDropDown, VDiv(),
                        _renderStyleBar, VDiv(),
                        _camerasBtn, VDiv(),
                        SLbl("PROMPT"),  new StackLayoutItem(_promptBox, expand:true), VDiv(),
                        gearBtn, minBtn, maxBtn, closeBtn
                    }
                }
            };

            // Painting and the selection drag both go through these handlers, and every image
            // coordinate is mapped through _paintRect.
            _imageView = new Drawable { BackgroundColor = BgDeep };
            _imageView.Paint     += OnCanvasPaint;
            _imageView.MouseDown += OnMouseDown;
            _imageView.MouseMove += OnMouseMove;
            _imageView.MouseUp   += OnMouseUp;

            _captureBtn   = MakeBtn("📷 Capture", Accent,   120);
            _clearSelBtn  = MakeBtn("✕ Clear",    BgInput,   90);
            _renderBtn    = MakeBtn("✨ Render",  Amber,     120);
            _cancelBtn    = MakeBtn("Cancel",     Red,        90);
            _resetBtn     = MakeBtn("↩ Reset",    BgInput,    90);
            _saveBtn      = MakeBtn("💾 Save",    BgInput,    90);
            _captureBtn.TextColor = BgDeep;  // keep dark text on accent colored buttons
            _renderBtn.TextColor  = BgDeep;
            _clearSelBtn.TextColor = TextDim;
            _resetBtn.TextColor    = TextDim;
            _saveBtn.TextColor     = TextDim;
            // Only Capture starts enabled. The other buttons are switched on later by capture,
            // selection and SetBusy as the state allows.
            _clearSelBtn.Enabled = false;
            _renderBtn.Enabled = false;
            _cancelBtn.Enabled = false;
            _resetBtn.Enabled  = false;
            _saveBtn.Enabled   = false;

            _captureBtn.Click  += OnCapture;
            _clearSelBtn.Click += OnClearSel;
            _renderBtn.Click   += OnRender;
            // Cancel stops both an in-flight run and the replay loop. The run's own catch blocks
            // then report the final cancelled status.
            _cancelBtn.Click   += (s, e) => { _cts?.Cancel(); StopFormFindingLoop(); Status("cancelling...", Red); };
            _resetBtn.Click    += OnReset;
            _saveBtn.Click     += OnSave;

            _statusLabel = new Label
            {
                Text = "capture to begin",
                Font = new Eto.Drawing.Font("Consolas", 7f),
                TextColor = TextDim,
                VerticalAlignment = VerticalAlignment.Center
            };
            _progressBar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0, Width = 160 };

            var botBar = new Panel
            {
                BackgroundColor = BgBar,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal, Spacing = 5,
                    Padding = new Padding(10, 6),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        _captureBtn, _clearSelBtn, VDiv(),
                        _renderBtn, _cancelBtn, VDiv(),
                        _resetBtn, _saveBtn, VDiv(),
                        _statusLabel,
                        new StackLayoutItem(null, expand: true),
                        _progressBar
                    }
                }
            };

            // Vertical stack: accent strip, top bar, divider, canvas (the only item that expands),
            // divider, bottom bar.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Panel { BackgroundColor = BravotiaRed, Height = 2 }, // BRAVOTIA red accent
                    topBar,
                    new Panel { BackgroundColor = BorderDim, Height = 1 },
                    new StackLayoutItem(new Panel { BackgroundColor = BgDeep, Content = _imageView }, expand: true),
                    new Panel { BackgroundColor = BorderDim, Height = 1 },
                    botBar
                }
            };

            // Escape closes the window. Closing stops the replay loop so it cannot keep invoking
            // onto a closed form.
            KeyDown += (s, e) => { if (e.Key == Keys.Escape) Close(); };
            Closing += (s, e) => StopFormFindingLoop();
            // Runs once, after every control exists, to apply the default theme's visibility and
            // status text. It reads _renderBtn and _statusLabel, so it cannot move earlier in the
            // constructor.
            OnThemeChanged(null, null);
        }

        // ─── Custom Window Drag (MAX-style absolute screen position tracking) ──
        private bool       _winDragging;
        /// <summary>
        /// Offset of the cursor from the window's top-left corner at press time, in screen pixels
        /// taken from the WinForms cursor.
        /// </summary>
        private System.Drawing.Point _winDragOffset;

        void WinDragStart(object sender, MouseEventArgs e)
        {
            // Only the primary button starts a drag.
            if (e.Buttons != Eto.Forms.MouseButtons.Primary) return;
            _winDragging = true;
            var cursor = System.Windows.Forms.Cursor.Position;
            // Example: a window at (200,100) pressed at screen point (260,110) stores offset
            // (60,10). A later cursor position of (400,300) then moves the window to (340,290).
            _winDragOffset = new System.Drawing.Point(
                cursor.X - Location.X,
                cursor.Y - Location.Y);
        }

        void WinDragMove(object sender, MouseEventArgs e)
        {
            if (!_winDragging) return;
            // Check if mouse button still held
            if ((System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) == 0)
            {
                _winDragging = false;
                return;
            }
            var cursor = System.Windows.Forms.Cursor.Position;
            Location = new Point(cursor.X - _winDragOffset.X, cursor.Y - _winDragOffset.Y);
        }

        void WinDragEnd(object sender, MouseEventArgs e)
        {
            _winDragging = false;
        }

        // ─── Camera Popup (floating window, picks cameras for multi-view batch) ──
        private void BuildCameraPopup()
        {
            // RefreshCameraList adds rows to this layout, so the layout must exist before the
            // first refresh.
            _cameraListLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 2,
                Padding     = new Padding(8, 6)
            };
            RefreshCameraList();

            var refreshBtn = new Button
            {
                Text = "↺ refresh", BackgroundColor = BgInput,
                TextColor = TextDim, Font = new Eto.Drawing.Font("Consolas", 6f, FontStyle.Bold),
                Height = 20, Width = 70
            };
            // Re-reads the named views, for example after views are added in Rhino while the
            // window is open.
            refreshBtn.Click += (s, e) => RefreshCameraList();

            // Fixed 220×150 scroll area, so a long list of named views scrolls instead of growing
            // the popup.
            var scroll = new Scrollable { Content = _cameraListLayout, BackgroundColor = BgDeep,
                                           Width = 220, Height = 150, Border = BorderType.None };

            // Store content panel for popup
            _cameraPopupContent = new Panel { BackgroundColor = BgInput,  // match dialog bg, not BgDeep
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4,
                    Padding = new Padding(6, 6),
                    Items =
                    {
                        new StackLayoutItem(new StackLayout {
                            Orientation = Orientation.Horizontal, Spacing = 8,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Items = {
                                new Label { Text = "RENDER CAMERAS",
                                    Font = new Eto.Drawing.Font("Consolas", 6f, FontStyle.Bold), TextColor = TextMuted },
                                new StackLayoutItem(null, expand: true),
                                refreshBtn
                            }
                        }),
                        scroll
                    }
                }
            };
        }

        private void RefreshCameraList()
        {
            // Remember which ones were checked
            var checkedNames = new HashSet<string>();
            // Rebuilds the rows from scratch but keeps checks by name. The active viewport is
            // stored as null in _cameraNames, so it is remembered under the "__active__" key.
            for (int i = 0; i < _cameraChecks.Count; i++)
                if (_cameraChecks[i].Checked == true)
                    checkedNames.Add(_cameraNames[i] ?? "__active__");

            // All three collections are cleared together, which keeps their indexes aligned.
            _cameraChecks.Clear();
            _cameraNames.Clear();
            _cameraListLayout.Items.Clear();

            // Always include the currently active viewport
            AddCameraRow(null, "Active Viewport", checkedNames.Count == 0 || checkedNames.Contains("__active__"));

            // One row per Named View
            foreach (var name in ViewportCapture.GetNamedViews())
                AddCameraRow(name, name, checkedNames.Contains(name));

            // The caption is refreshed once after all rows are rebuilt.
            UpdateCameraBtn();
        }

        private void AddCameraRow(string camName, string display, bool isChecked)
        {
            // Each check change refreshes the button caption.
            var cb = new CheckBox { Checked = isChecked, ThreeState = false };
            cb.CheckedChanged += (s, e) => UpdateCameraBtn();
            var lbl = new Label
            {
                Text = display,
                Font = new Eto.Drawing.Font("Consolas", 7f),
                TextColor = TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Clicking the label also toggles the checkbox, with an unset state read as unchecked.
            lbl.MouseDown += (s, e) => cb.Checked = !(cb.Checked == true);
            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { cb, lbl }
            };
            // Each row adds one entry to both lists and to the layout, in the same order, which
            // keeps index i aligned across them.
            _cameraChecks.Add(cb);
            _cameraNames.Add(camName);
            _cameraListLayout.Items.Add(new StackLayoutItem(row, HorizontalAlignment.Left));
        }

        private void UpdateCameraBtn()
        {
            // The caption shows a placeholder, one truncated name, or a count. Example: "Active
            // Viewport" alone becomes "Active Viewpo… ▾" through Trunc(…, 14), and three checks
            // give "3 Cameras ▾".
            var selected = Enumerable.Range(0, _cameraChecks.Count)
                .Where(i => _cameraChecks[i].Checked == true)
                .Select(i => _cameraNames[i] ?? "Active Viewport")
                .ToList();
            if (selected.Count == 0)      _camerasBtn.Text = "Cameras ▾";
            else if (selected.Count == 1) _camerasBtn.Text = Trunc(selected[0], 14) + " ▾";
            else                          _camerasBtn.Text = selected.Count + " Cameras ▾";
        }

        /// <summary>
        /// Strings up to max characters are kept as they are. Longer ones become max-1 characters
        /// plus an ellipsis, so the result is exactly max characters long.
        /// </summary>
        private static string Trunc(string s, int max) => s.Length > max ? s.Substring(0, max - 1) + "…" : s;

        /// Returns list of selected named-view names. null entry = active viewport.
        private List<string> SelectedCameras()
        {
            // Returns names in checkbox order. An empty list means nothing is checked, which
            // OnRender treats as a single render of the current capture.
            return Enumerable.Range(0, _cameraChecks.Count)
                .Where(i => _cameraChecks[i].Checked == true)
                .Select(i => _cameraNames[i])
                .ToList();
        }

        private void ToggleCameraPopup()
        {
            // A second click on the button closes the open popup instead of opening another one.
            if (_cameraPopupWin != null)
            {
                _cameraPopupWin.Close();
                _cameraPopupWin = null;
                return;
            }

            var cursor = System.Windows.Forms.Cursor.Position;
            // Placed 100 px left of and 10 px below the cursor, in screen coordinates. It is
            // topmost and borderless, so it reads as a dropdown under the button.
            _cameraPopupWin = new Form
            {
                WindowStyle     = WindowStyle.None,
                Topmost         = true,
                Resizable       = false,
                BackgroundColor = BgInput,
                Location        = new Point(cursor.X - 100, cursor.Y + 10),
                Size            = new Size(240, 200),
                Content         = _cameraPopupContent
            };
            // Clicking elsewhere closes the popup. The null-conditional covers the case where the
            // toggle has already closed it and cleared the field.
            _cameraPopupWin.LostFocus += (s, e) => {
                _cameraPopupWin?.Close();
                _cameraPopupWin = null;
            };
            _cameraPopupWin.Show();
        }

        // ─── Theme Changed ────────────────────────────────────────────────
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Any theme switch ends the replay loop first, so no more variations are composited
            // into the canvas.
            StopFormFindingLoop();
            var theme  = ThemeSel();
            bool isRen = theme == "Render";

            if (_renderStyleBar != null) _renderStyleBar.Visible = isRen;
            if (_camerasBtn != null)     _camerasBtn.Visible     = isRen;   // cameras irrelevant in FF mode
            UpdateRefVisibility();
            if (isRen)
            {
                // Entering Render drops any form-finding selection and crop, because Render always
                // works on the whole capture.
                _hasSelection = false;
                _isDragging   = false;
                _croppedJpeg  = null;
                // A capture taken in Form Finding can be rendered here, unless a run is in flight.
                _renderBtn.Enabled = _fullCapturePng != null && _cts == null;
                RefreshDisplay();
            }
            Status("theme: " + theme + (isRen ? "  ·  renders full capture" : "  ·  drag a region"), TextDim);
        }

        void OnRenderStyleChanged(object sender, EventArgs e) { UpdateRefVisibility(); }

        void UpdateRefVisibility()
        {
            bool isRender  = ThemeSel() == "Render";
            bool isStyleT  = RenderStyleSel() == "Style Transfer";
            // The reference bar is shown only when the theme is Render and the style is Style
            // Transfer.
            if (_refImageBar != null) _refImageBar.Visible = isRender && isStyleT;
        }

        /// <summary>
        /// Clamps the index, so an unset dropdown (-1) reads as the first theme, "Render".
        /// </summary>
        string ThemeSel() => ThemeLabels[Math.Max(0, Math.Min(_themeDropDown.SelectedIndex, ThemeLabels.Length - 1))];
        /// <summary>
        /// An out-of-range or unset selection falls back to "BIG". RenderStyleSel below falls back
        /// to "Morning" in the same way.
        /// </summary>
        string StudioSel() => _studioDropDown.SelectedIndex >= 0 && _studioDropDown.SelectedIndex < _studioDropDown.Items.Count
            ? _studioDropDown.Items[_studioDropDown.SelectedIndex].Text : "BIG";
        string RenderStyleSel() => _renderStyleDropDown.SelectedIndex >= 0 && _renderStyleDropDown.SelectedIndex < _renderStyleDropDown.Items.Count
            ? _renderStyleDropDown.Items[_renderStyleDropDown.SelectedIndex].Text : "Morning";

        // ─── Capture ──────────────────────────────────────────────────────
        private void OnCapture(object sender, EventArgs e)
        {
            try
            {
                // The ratio index is clamped into the tables, then width and height are read from
                // the parallel arrays. Example: 4:3 is index 2, which gives 1024×768.
                int idx = Math.Max(0, Math.Min(_ratioDropDown.SelectedIndex, RatioW.Length - 1));
                int w = RatioW[idx], h = RatioH[idx];
                Status("capturing " + w + "×" + h + "...", Amber);
                // Replay stops before the capture is replaced, so a pending tick cannot composite
                // old variations onto the new capture.
                StopFormFindingLoop();
                // The PNG bytes at the requested size are kept as the clean source and also
                // decoded into the canvas.
                _fullCapturePng = ViewportCapture.CaptureWithSettings(w, h);
                using (var ms = new MemoryStream(_fullCapturePng))
                {
                    _workingBitmap  = new Bitmap(ms);
                    _hasSelection   = false;
                    _isDragging     = false;
                    _croppedJpeg    = null;
                    // A new capture invalidates the selection, the crop and any earlier
                    // variations.
                    _ffResults.Clear();
                    _imageView.Invalidate();
                    _resetBtn.Enabled = true;
                    _saveBtn.Enabled  = true;
                    bool isRen = ThemeSel() == "Render";
                    // In the Render theme, Render is enabled at once; Form Finding waits for a
                    // selection.
                    _renderBtn.Enabled   = isRen;
                    _clearSelBtn.Enabled = false;
                    Status(isRen ? "captured  ·  click render (full capture)" : "captured  ·  drag a region for form finding", Accent);
                }
            }
            catch (Exception ex)
            {
                // Failures are shown in the status line, and the full exception goes to the Rhino
                // command line.
                Status("capture error: " + ex.Message, Red);
                RhinoApp.WriteLine("[SelroRo] " + ex);
            }
        }

        // ─── Canvas Paint ─────────────────────────────────────────────────
        private void RefreshDisplay() { _imageView.Invalidate(); }

        private void OnCanvasPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // Fills the whole canvas first, so the letterbox margins and the empty state show the
            // background colour.
            g.FillRectangle(BgDeep, new RectangleF(0, 0, _imageView.Width, _imageView.Height));

            if (_workingBitmap == null) { _paintRect = RectangleF.Empty; return; }

            // Max(1, …) stops a zero-size canvas from producing a zero scale.
            float cw = Math.Max(1, _imageView.Width), ch = Math.Max(1, _imageView.Height);
            float iw = _workingBitmap.Width, ih = _workingBitmap.Height;
            // The smaller ratio makes the whole image fit, centred. Example: a canvas of 800×600
            // and an image of 1365×768 give scale min(0.586, 0.781) = 0.586, so the image is drawn
            // 800×450 at offset (0, 75).
            float scale = Math.Min(cw / iw, ch / ih);
            float drawW = iw * scale, drawH = ih * scale;
            float offX  = (cw - drawW) / 2f, offY = (ch - drawH) / 2f;

            // Stored so the mouse handlers can invert exactly this mapping.
            _paintRect = new RectangleF(offX, offY, drawW, drawH);

            g.ImageInterpolation = ImageInterpolation.High;
            g.DrawImage(_workingBitmap, _paintRect);

            if (_isDragging || _hasSelection)
            {
                var r = GetSelRect();
                // A click without movement gives a zero-size rectangle, so no overlay is drawn.
                if (r.Width <= 0 || r.Height <= 0) return;

                // The selection is held in bitmap pixels, so it is scaled and offset back into
                // view space here.
                float x1 = offX + r.X * scale;
                float y1 = offY + r.Y * scale;
                float rw = r.Width * scale;
                float rh = r.Height * scale;

                // Dim outside selection
                var dim = new Color(0f, 0f, 0f, 0.47f);
                // Four bands darken everything outside the selection: full-width strips above and
                // below it, then left and right strips of the selection's height.
                g.FillRectangle(dim, offX, offY, drawW, y1 - offY);
                g.FillRectangle(dim, offX, y1 + rh, drawW, offY + drawH - (y1 + rh));
                g.FillRectangle(dim, offX, y1, x1 - offX, rh);
                g.FillRectangle(dim, x1 + rw, y1, offX + drawW - (x1 + rw), rh);

                // Red selection border
                var border = BravotiaRed;
                g.DrawRectangle(border, x1, y1, rw, rh);

                // Corner handles
                float hs = 8f;
                // Draws an 8 px square centred on each corner.
                foreach (var pt in new[] { new PointF(x1,y1), new PointF(x1+rw,y1), new PointF(x1,y1+rh), new PointF(x1+rw,y1+rh) })
                    g.FillRectangle(border, pt.X - hs/2, pt.Y - hs/2, hs, hs);

                // Dimension label
                var labelText = (int)r.Width + " × " + (int)r.Height + " px";
                g.DrawText(new Eto.Drawing.Font("Consolas", 10f, FontStyle.Bold),
                           AmberGlow, x1 + 6, y1 + 4, labelText);
            }
        }

        // ─── Composite FF result back into selection ──────────────────────
        // Redraws canvas = capture + Flux result within selection boundary
        private void CompositeIntoSelection(byte[] pngBytes)
        {
            // Needs both a canvas and a result. A decode or draw failure is logged and leaves the
            // canvas unchanged.
            if (_workingBitmap == null || pngBytes == null) return;
            try
            {
                // Selection in image space
                var selRect = new Rectangle(
                    (int)Math.Min(_selStart.X, _selEnd.X), (int)Math.Min(_selStart.Y, _selEnd.Y),
                    (int)Math.Abs(_selEnd.X - _selStart.X), (int)Math.Abs(_selEnd.Y - _selStart.Y));

                // Load Flux result
                using (var ms = new MemoryStream(pngBytes))
                using (var sys = new System.Drawing.Bitmap(ms))
                {
                    using (var baseMs = new MemoryStream())
                    {
                        // The Eto canvas is round-tripped through PNG into a System.Drawing bitmap
                        // so that GDI+ can draw onto it.
                        _workingBitmap.Save(baseMs, ImageFormat.Png);
                        baseMs.Position = 0;
                        using (var sysBase = new System.Drawing.Bitmap(baseMs))
                        using (var gfx = System.Drawing.Graphics.FromImage(sysBase))
                        {
                            gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            // The destination is clipped at the bitmap edge, and the result is
                            // scaled to fit the clipped size. Example: a 300×200 selection at
                            // x=900 on a 1024-wide image gives dw = min(300, 124) = 124.
                            int dw = Math.Min(selRect.Width, sysBase.Width - Math.Max(0, selRect.X));
                            int dh = Math.Min(selRect.Height, sysBase.Height - Math.Max(0, selRect.Y));
                            gfx.DrawImage(sys, new System.Drawing.Rectangle(
                                Math.Max(0, selRect.X), Math.Max(0, selRect.Y), dw, dh));
                            // Save back to Eto bitmap
                            using (var outMs = new MemoryStream())
                            {
                                sysBase.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
                                outMs.Position = 0;
                                // The new bitmap is assigned before the old one is disposed, so
                                // the field never points at a disposed image.
                                var previous = _workingBitmap;
                                _workingBitmap = new Bitmap(outMs);
                                previous.Dispose();
                                _imageView.Invalidate();
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { RhinoApp.WriteLine("[SelroRo] FF composite: " + ex.Message); }
        }

        // ─── Mouse ────────────────────────────────────────────────────────
        private PointF ViewToImage(PointF p)
        {
            // Before the first paint there is no mapping, so the point passes through unchanged.
            if (_workingBitmap == null || _paintRect.Width <= 0 || _paintRect.Height <= 0) return p;
            // The letterbox scale is the same on both axes, so the width alone gives it.
            float scale = _paintRect.Width / _workingBitmap.Width;
            float ix = (p.X - _paintRect.X) / scale;
            float iy = (p.Y - _paintRect.Y) / scale;
            // Clamped to the bitmap, so a drag past the edge stops at the border. Example:
            // _paintRect at x=100 and 512 wide over a 1024-wide bitmap gives scale 0.5, and view
            // x=356 maps to (356-100)/0.5 = 512.
            return new PointF(
                Math.Max(0f, Math.Min(_workingBitmap.Width,  ix)),
                Math.Max(0f, Math.Min(_workingBitmap.Height, iy)));
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            // Selection dragging is active only in Form Finding, and only with a capture on the
            // canvas.
            if (ThemeSel() != "Form Finding") return;
            if (_workingBitmap == null || e.Buttons != MouseButtons.Primary) return;
            // A new region ends the replay loop, which would otherwise composite the old
            // variations into the region being dragged.
            StopFormFindingLoop();
            _selStart = ViewToImage(e.Location);
            _selEnd   = _selStart;
            _isDragging   = true;
            // Starting a drag discards the previous selection until the release validates the new
            // one.
            _hasSelection = false;
            RefreshDisplay();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Moves matter only while dragging, and each one repaints the overlay.
            if (!_isDragging) return;
            _selEnd = ViewToImage(e.Location);
            RefreshDisplay();
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            _selEnd = ViewToImage(e.Location);
            _isDragging = false;

            var r = GetSelRect();
            int w = (int)r.Width, h = (int)r.Height;
            // Regions under 8 px on either side, measured in bitmap pixels, are rejected.
            // RunFormFinding repeats the same check.
            if (w < 8 || h < 8)
            {
                _hasSelection = false;
                Status("too small — drag again", Red);
                _renderBtn.Enabled = false;
                _clearSelBtn.Enabled = false;
            }
            else
            {
                _hasSelection = true;
                // The crop is cut immediately, so _croppedJpeg matches what is on screen when
                // Render is clicked.
                CropAndStore(new Rectangle((int)r.X, (int)r.Y, w, h));
                Status("selected " + w + "×" + h + " px  ·  click render", AmberGlow);
                _renderBtn.Enabled   = true;
                _clearSelBtn.Enabled = true;
            }
            RefreshDisplay();
        }

        /// <summary>
        /// Normalises the two endpoints, so dragging up or to the left still gives a positive width
        /// and height.
        /// </summary>
        private RectangleF GetSelRect() =>
            new RectangleF(Math.Min(_selStart.X, _selEnd.X), Math.Min(_selStart.Y, _selEnd.Y),
                           Math.Abs(_selEnd.X - _selStart.X), Math.Abs(_selEnd.Y - _selStart.Y));

        private void CropAndStore(Rectangle r)
        {
            // Does nothing without a capture or with an empty rectangle.
            if (_fullCapturePng == null || r.Width <= 0 || r.Height <= 0) return;
            try
            {
                using (var ms = new MemoryStream(_fullCapturePng))
                using (var sys = new System.Drawing.Bitmap(ms))
                {
                    // The rectangle is clipped to the capture. A crop that ends up empty leaves
                    // _croppedJpeg as it was.
                    int x  = Math.Max(0, r.X), y  = Math.Max(0, r.Y);
                    int cw = Math.Min(r.Width,  sys.Width  - x);
                    int ch = Math.Min(r.Height, sys.Height - y);
                    if (cw <= 0 || ch <= 0) return;
                    // The crop is cut from _fullCapturePng, not from the canvas, so composited
                    // variations never feed into the next run. The crop is JPEG at
                    // quality 95.
                    using (var crop = sys.Clone(new System.Drawing.Rectangle(x, y, cw, ch), sys.PixelFormat))
                    using (var outMs = new MemoryStream())
                    {
                        // Uses the installed JPEG encoder with the quality parameter when one is
                        // found. Otherwise it falls back to a plain JPEG save with the GDI+
                        // defaults.
                        var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                            .FirstOrDefault(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        var encParams = new System.Drawing.Imaging.EncoderParameters(1);
                        encParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                            System.Drawing.Imaging.Encoder.Quality, 95L);
                        if (encoder != null)
                            crop.Save(outMs, encoder, encParams);
                        else
                            crop.Save(outMs, System.Drawing.Imaging.ImageFormat.Jpeg);
                        _croppedJpeg = outMs.ToArray();
                    }
                }
            }
            catch (Exception ex) { RhinoApp.WriteLine("[SelroRo] Crop: " + ex.Message); }
        }

        // ─── Reset ────────────────────────────────────────────────────────
        private void OnClearSel(object sender, EventArgs e)
        {
            // Clears the selection and crop but keeps the canvas and the stored variations. Render
            // stays available only in the Render theme with a capture.
            StopFormFindingLoop();
            _hasSelection = false;
            _isDragging   = false;
            _croppedJpeg  = null;
            _renderBtn.Enabled   = ThemeSel() == "Render" && _fullCapturePng != null;
            _clearSelBtn.Enabled = false;
            RefreshDisplay();
            Status("selection cleared", TextDim);
        }

        private void OnReset(object sender, EventArgs e)
        {
            // Without a capture there is nothing to reset to.
            if (_fullCapturePng == null) return;
            StopFormFindingLoop();
            using (var ms = new MemoryStream(_fullCapturePng))
            {
                // Rebuilds the canvas from the clean capture, discarding renders and composited
                // variations along with the stored results.
                _workingBitmap = new Bitmap(ms);
                _hasSelection  = false;
                _isDragging    = false;
                _croppedJpeg   = null;
                _ffResults.Clear();
                _clearSelBtn.Enabled = false;
                _renderBtn.Enabled   = ThemeSel() == "Render";
                _imageView.Invalidate();
                Status("reset to original capture", TextDim);
            }
        }

        // ─── Render ───────────────────────────────────────────────────────
        private async void OnRender(object sender, EventArgs e)
        {
            // Routes by theme. Form Finding hands off to RunFormFinding. Render checks for a
            // capture and, for Style Transfer, a reference image, then renders either one view or
            // several.
            var theme  = ThemeSel();
            var studio = StudioSel();

            if (theme == "Form Finding")
            {
                if (_croppedJpeg == null) { Status("drag a region first", Red); return; }
                await RunFormFinding(studio);
                return; // FF runs its own loop internally
            }

            if (_fullCapturePng == null) { Status("capture first", Red); return; }

            string renderStyle = RenderStyleSel();
            if (renderStyle == "Style Transfer")
            {
                // Only Style Transfer requires a reference image. refImg is passed to every
                // render, so an uploaded reference also goes along with the other styles.
                if (_referenceImageJpeg == null || _referenceImageJpeg.Length == 0)
                {
                    Status("upload a reference image for style transfer", Color.FromArgb(255, 180, 50, 255));
                    return;
                }
            }

            var cameras = SelectedCameras();

            // Multi-view when more than one camera is checked, or a single named view is checked
            bool multiView = cameras.Count > 1 || (cameras.Count == 1 && cameras[0] != null);

            // Each run gets a fresh token. SetBusy disables everything except Cancel until the
            // finally block.
            _cts = new CancellationTokenSource();
            SetBusy(true);
            _progressBar.Value = 5;

            try
            {
                // Inputs are read into locals on the UI thread before any await, so the worker
                // never touches controls.
                string prompt = _promptBox.Text ?? "";
                byte[] refImg = _referenceImageJpeg;
                int camRatioIdx = Math.Max(0, Math.Min(_ratioDropDown.SelectedIndex, RatioW.Length - 1));
                int camCapW = RatioW[camRatioIdx], camCapH = RatioH[camRatioIdx];

                // ── Custom render style prompts ──────────────────────────────
                // User-defined custom style entry
                string renderPromptText = null;
                bool   forceCustom      = false;
                // A custom style sends its stored prompt and sets forceCustom. A built-in style
                // sends a prompt only if it was edited in settings, and null otherwise. Style
                // Transfer never sends an edited prompt.
                if (StudioSettings.IsCustomRenderStyle(renderStyle))
                {
                    var rCustom = StudioSettings.CustomRenderStyles();
                    rCustom.TryGetValue(renderStyle, out renderPromptText);
                    forceCustom = true;
                }
                else if (renderStyle != "Style Transfer" && StudioSettings.IsRenderPromptEdited(renderStyle))
                    renderPromptText = StudioSettings.GetRenderPrompt(renderStyle);
                // Studios follow the same rule, but without a force flag.
                string studioPromptText = null;
                if (StudioSettings.IsCustomFormStudio(studio)) {
                    var customStudios = StudioSettings.CustomFormStudios();
                    customStudios.TryGetValue(studio, out studioPromptText);
                }
                else if (StudioSettings.IsStudioPromptEdited(studio))
                    studioPromptText = StudioSettings.GetStudioPrompt(studio);

                // Validate values against known lists — prevents injection/misrouting
                string effectiveStyle  = StudioSettings.RenderStyles.Contains(renderStyle) ? renderStyle : "Morning";
                // Any name outside the built-in lists, custom entries included, is sent as
                // "Morning" or "BIG"; the custom prompt text and forceCustom travel alongside it.
                string effectiveStudio = StudioSettings.Studios.Contains(studio)            ? studio      : "BIG";

                if (!multiView)
                {
                    // Single result
                    Status("rendering " + studio + " · " + renderStyle + "...", Amber);
                    // Each progress message moves the bar to 5 plus 7 per message so far, capped
                    // at 90. The first message gives 12; the thirteenth would give 96 and is held
                    // at 90. The bar reaches 100 only on success.
                    int step = 0;
                    // Progress callbacks arrive from the worker, so their updates are marshalled
                    // onto the UI thread.
                    var progress = new Progress<string>(msg =>
                        Eto.Forms.Application.Instance.Invoke(new Action(() =>
                        {
                            Status(msg.ToLower(), TextDim);
                            if (_progressBar.Value < 90) _progressBar.Value = Math.Min(90, 5 + (++step) * 7);
                        })));

                    // A local copy, so the worker uses the capture as it was when the run started.
                    byte[] cap = _fullCapturePng;
                    byte[] result = await Task.Run(() =>
                        new StudioClient().RenderAsync(cap, progress, _cts.Token, effectiveStudio,
                            effectiveStyle, refImg, prompt, renderPromptText, studioPromptText, forceCustom),
                        _cts.Token);

                    // The rendered bytes replace the canvas. _fullCapturePng is untouched, so
                    // Reset still returns to the capture.
                    Eto.Forms.Application.Instance.Invoke(new Action(() => {
                        using (var ms = new MemoryStream(result))
                        { _workingBitmap = new Bitmap(ms); _imageView.Invalidate(); }
                        _progressBar.Value = 100;
                        Status("rendered  ·  save or capture another view", AmberGlow);
                    }));
                }
                else
                {
                    // Multi-view: capture each camera view, render separately, show all results
                    var outputs = new List<(string camName, byte[] img)>();
                    int total = cameras.Count, doneN = 0;

                    foreach (var cam in cameras)
                    {
                        // Cancellation is checked before each camera, so a cancel between cameras
                        // stops the batch.
                        _cts.Token.ThrowIfCancellationRequested();
                        var label = cam ?? "Active Viewport";
                        Eto.Forms.Application.Instance.Invoke(new Action(() =>
                            Status("capturing " + label + "...", Amber)));

                        // The active viewport reuses the existing capture. Named views are
                        // captured fresh, off the UI thread, at the selected ratio's size.
                        byte[] capture = cam == null ? _fullCapturePng
                            : await Task.Run(() => ViewportCapture.CaptureNamedView(cam, camCapW, camCapH), _cts.Token);

                        // Each camera's part of the bar starts at its share of 90. Example: with 3
                        // cameras, the second camera (doneN 1) gives baseP 30, and its progress
                        // sets the bar to 35.
                        int baseP  = (int)((double)doneN / total * 90);
                        var progress = new Progress<string>(msg =>
                            Eto.Forms.Application.Instance.Invoke(new Action(() =>
                            {
                                Status("[" + (doneN+1) + "/" + total + "] " + label + ": " + msg.ToLower(), TextDim);
                                if (_progressBar.Value < 90)
                                    _progressBar.Value = Math.Min(90, baseP + 5);
                            })));

                        byte[] rendered = await Task.Run(() =>
                            new StudioClient().RenderAsync(capture, progress, _cts.Token, effectiveStudio,
                                effectiveStyle, refImg, prompt, renderPromptText, studioPromptText, forceCustom),
                            _cts.Token);
                        // Each result is kept with its label for the batch window. It also
                        // replaces the canvas as it arrives, so the canvas ends on the last
                        // camera.
                        outputs.Add((label, rendered));
                        doneN++;

                        Eto.Forms.Application.Instance.Invoke(new Action(() => {
                            using (var ms = new MemoryStream(rendered))
                            { _workingBitmap = new Bitmap(ms); _imageView.Invalidate(); }
                        }));
                    }

                    // The batch window opens only after every camera has finished; a cancel or an
                    // error before then shows no batch window.
                    Eto.Forms.Application.Instance.Invoke(new Action(() => {
                        _progressBar.Value = 100;
                        Status("rendered " + outputs.Count + " cameras  ·  showing multi-view", AmberGlow);
                        ShowBatchResults(outputs, studio + " · " + renderStyle);
                    }));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the token or from ThrowIfCancellationRequested ends up here,
                // and the bar is reset.
                Eto.Forms.Application.Instance.Invoke(new Action(() => { Status("cancelled", TextDim); _progressBar.Value = 0; }));
            }
            catch (Exception ex)
            {
                Eto.Forms.Application.Instance.Invoke(new Action(() => { Status("error: " + ex.Message, Red); _progressBar.Value = 0; }));
                RhinoApp.WriteLine("[SelroRo] " + ex);
            }
            finally
            {
                // Always re-enables the controls and releases the token. Clearing _cts lets
                // OnThemeChanged enable Render again.
                Eto.Forms.Application.Instance.Invoke(new Action(() => SetBusy(false)));
                _cts?.Dispose(); _cts = null;
            }
        }

        // ─── Batch Results Window ──────────────────────────────────────────
        private void ShowBatchResults(List<(string camName, byte[] img)> outputs, string subtitle)
        {
            // Lays results out two per row. Example: with 3 results, the first row holds indexes 0
            // and 1 and the second row holds index 2 alone.
            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(6, 6) };
            int cols = 2;
            for (int i = 0; i < outputs.Count; i += cols)
            {
                var controls = new List<Control>();
                for (int c = 0; c < cols && i + c < outputs.Count; c++)
                {
                    var (camName, bytes) = outputs[i + c];
                    Bitmap eBmp;
                    // Each result is decoded into its own bitmap for display. The save buttons
                    // write the original bytes, not a re-encoding.
                    using (var ms = new MemoryStream(bytes)) { eBmp = new Bitmap(ms); }

                    var imgView = new ImageView { Image = eBmp, Size = new Eto.Drawing.Size(360, 240) };
                    var saveBtn = new Button
                    {
                        Text = "💾 " + camName, BackgroundColor = BgInput,
                        TextColor = Amber, Font = new Eto.Drawing.Font("Consolas", 7f, FontStyle.Bold), Height = 22
                    };
                    saveBtn.Click += (s, e) =>
                    {
                        // The default name is "render_" plus the camera label with spaces turned
                        // into underscores, and the filter supplies .png.
                        var dlg = new SaveFileDialog { FileName = "render_" + camName.Replace(" ", "_") };
                        dlg.Filters.Add(new FileFilter("PNG", ".png"));
                        if (dlg.ShowDialog(this) == DialogResult.Ok)
                            System.IO.File.WriteAllBytes(dlg.FileName, bytes);
                    };
                    controls.Add(new StackLayout
                    {
                        Orientation = Orientation.Vertical, Spacing = 3,
                        Items = { imgView, saveBtn }
                    });
                }
                layout.AddRow(controls.ToArray());
            }

            // Save all button
            var saveAllBtn = new Button
            {
                Text = "💾 Save All", BackgroundColor = Amber, TextColor = BgDeep,
                Font = new Eto.Drawing.Font("Consolas", 8f, FontStyle.Bold), Height = 26
            };
            saveAllBtn.Click += (s, e) =>
            {
                var dlg = new SelectFolderDialog { Title = "Save all renders" };
                if (dlg.ShowDialog(this) == DialogResult.Ok)
                {
                    // Each file is written on its own, so one failed write is skipped and left out
                    // of the count while the others still save.
                    int saved = 0;
                    foreach (var (camName, bytes) in outputs)
                    {
                        var path = System.IO.Path.Combine(dlg.Directory, "render_" + camName.Replace(" ", "_") + ".png");
                        try { System.IO.File.WriteAllBytes(path, bytes); saved++; }
                        catch { }
                    }
                    // Only the files written are counted, so a failed write shows in the status.
                    Status("saved " + saved + " of " + outputs.Count + " renders → " + dlg.Directory, saved == outputs.Count ? Blue : Red);
                }
            };

            // A non-modal window owned by this form, so the studio window stays usable while it is
            // open.
            var win = new Form
            {
                Title = "BRAVOTIA Studio · Multi-view · " + subtitle,
                BackgroundColor = BgDeep,
                Size = new Eto.Drawing.Size(770, 640),
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical, Spacing = 6,
                    Padding = new Padding(8),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Items =
                    {
                        new Label { Text = subtitle,
                            Font = new Eto.Drawing.Font("Consolas", 10f, FontStyle.Bold), TextColor = BravotiaRed },
                        new StackLayoutItem(layout, expand: true),
                        saveAllBtn
                    }
                }
            };
            win.Owner = this;
            win.Show();
        }

        private async Task RunFormFinding(string studio)
        {
            // The selection size is recomputed from the endpoints in bitmap pixels and checked
            // against the same 8 px minimum as the mouse-up test.
            int selW = (int)Math.Abs(_selEnd.X - _selStart.X);
            int selH = (int)Math.Abs(_selEnd.Y - _selStart.Y);
            if (selW < 8 || selH < 8) { Status("selection too small", Red); return; }

            _cts = new CancellationTokenSource();
            SetBusy(true);
            _progressBar.Value = 5;
            // Old variations are dropped and the studio is recorded before the run, so Save
            // reflects only this run.
            _ffResults.Clear();
            _ffStudio = studio;
            Status("form finding · " + studio + " · generating 4...", Amber);
            // Taken before the await, so the replay loop composites onto the capture the selection
            // was drawn on.
            byte[] cleanCapture = _fullCapturePng;

            try
            {
                byte[] crop = _croppedJpeg;
                int step = 0;
                var userPrompt = _promptBox.Text ?? "";
                var progress = new Progress<string>(msg =>
                    Eto.Forms.Application.Instance.Invoke(new Action(() =>
                    {
                        Status(msg.ToLower(), TextDim);
                        // The bar moves to 5 plus 3 per message, capped at 92; the 29th message
                        // reaches 92.
                        if (_progressBar.Value < 92) _progressBar.Value = Math.Min(92, 5 + (++step) * 3);
                    })));

                // onReady fires immediately when each image arrives from Flux.
                Action<byte[], int> onReady = (img, n) =>
                {
                    // Runs on the worker as each image arrives, and the lock guards the list
                    // against concurrent appends.
                    lock (_ffResults) _ffResults.Add(img);
                };

                // Run the blocking Flux batch fetch on a thread pool, not the UI thread
                var results = await Task.Run(() =>
                    new FluxClient().RenderBatchAsync(crop, selW, selH, studio, progress, _cts.Token, 4, onReady, userPrompt),
                    _cts.Token);

                // Four variations were requested. The loop started next cycles through whatever
                // list RenderBatchAsync returned.
                Eto.Forms.Application.Instance.Invoke(new Action(() => {
                    _progressBar.Value = 100;
                    _saveBtn.Enabled = true;
                    Status("form finding done · looping 4 variations · Save exports all 4", AmberGlow);
                }));

                // ── Start continuous replay loop ─────────────────────────
                StartFormFindingLoop(cleanCapture, results, studio);
            }
            catch (OperationCanceledException) { Eto.Forms.Application.Instance.Invoke(new Action(() => { Status("cancelled", TextDim); _progressBar.Value = 0; })); }
            catch (Exception ex)              { Eto.Forms.Application.Instance.Invoke(new Action(() => { Status("error: " + ex.Message, Red);   _progressBar.Value = 0; }));
                                                // The full exception is logged, while the status
                                                // line shows only its message.
                                                RhinoApp.WriteLine("[SelroRo/Flux] " + ex); }
            finally
            {
                // As in OnRender, the finally restores the buttons and clears _cts. The replay
                // loop has its own token and keeps running.
                Eto.Forms.Application.Instance.Invoke(new Action(() => SetBusy(false)));
                _cts?.Dispose(); _cts = null;
            }
        }

        // ─── Form Finding Replay Loop ──────────────────────────────────────
        // Loops through the 4 Flux results, compositing each into the selection
        // with a 500ms delay. Runs on a background thread so the UI stays free to navigate.
        private void StartFormFindingLoop(byte[] cleanCapture, List<byte[]> images, string studio)
        {
            // Stopping first keeps at most one loop per form, because the field holds only the
            // latest token.
            StopFormFindingLoop();
            _ffLoopCts = new CancellationTokenSource();
            // The token is captured locally, so the loop keeps watching its own source after the
            // field is replaced or cleared.
            var token  = _ffLoopCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    int i = 0;
                    while (!token.IsCancellationRequested)
                    {
                        // Grab the current image
                        byte[] img = images[i % images.Count];
                        // Cycles by index modulo the count. With 4 images the ticks show 1, 2, 3,
                        // 4, 1 and so on.
                        int shown  = (i % images.Count) + 1;

                        Eto.Forms.Application.Instance.Invoke(new Action(() =>
                        {
                            // Checked again on the UI thread because a stop can arrive between
                            // queueing this update and running it. Without this check, a new
                            // capture or selection could be overwritten by a stale variation.
                            if (token.IsCancellationRequested) return;
                            // Reset to clean capture then composite this variation. The previous
                            // tick's canvas is disposed as it is replaced.
                            _workingBitmap?.Dispose();
                            using (var ms = new System.IO.MemoryStream(cleanCapture))
                                _workingBitmap = new Bitmap(ms);
                            CompositeIntoSelection(img);
                            Status("form finding · variation " + shown + "/" + images.Count + " · " + studio + " (looping)", AmberGlow);
                        }));

                        i++;
                        // The delay observes the token, so a stop ends the wait at once by
                        // throwing OperationCanceledException, which is caught below.
                        await Task.Delay(500, token); // half a second per variation — readable playback
                    }
                }
                catch (OperationCanceledException) { /* normal cancel */ }
            }, token);
        }

        private void StopFormFindingLoop()
        {
            // Does nothing when no loop is running. Exceptions from cancelling or disposing are
            // swallowed, and the field is cleared either way.
            try { _ffLoopCts?.Cancel(); _ffLoopCts?.Dispose(); } catch { }
            _ffLoopCts = null;
        }

        // ─── Save ─────────────────────────────────────────────────────────
        private void OnSave(object sender, EventArgs e)
        {
            // Form Finding with multiple results → pick a folder, save all
            if (ThemeSel() == "Form Finding" && _ffResults.Count > 0)
            {
                // Files are named formfinding_<studio without spaces>_<n>.png, with n counting
                // from 1 in arrival order. Writes that throw are skipped and not counted.
                var folderDialog = new SelectFolderDialog { Title = "Save all " + _ffResults.Count + " variations" };
                if (folderDialog.ShowDialog(this) != DialogResult.Ok) return;
                int saved = 0;
                for (int i = 0; i < _ffResults.Count; i++)
                {
                    var path = System.IO.Path.Combine(folderDialog.Directory,
                        "formfinding_" + _ffStudio.Replace(" ","") + "_" + (i+1) + ".png");
                    try { System.IO.File.WriteAllBytes(path, _ffResults[i]); saved++; } catch { }
                }
                Status("saved " + saved + " variations → " + folderDialog.Directory, Blue);
                return;
            }

            // Any other case — save single canvas image
            if (_workingBitmap == null) return;
            // Otherwise the current canvas is saved, which may be a render or the variation
            // currently composited by the loop.
            var dlg = new SaveFileDialog { Title = "Save Canvas", FileName = "bravotia_studio" };
            dlg.Filters.Add(new FileFilter("PNG Image", ".png"));
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            try { _workingBitmap.Save(dlg.FileName, ImageFormat.Png); Status("saved  →  " + dlg.FileName, Blue); }
            catch (Exception ex) { Status("save error: " + ex.Message, Red); }
        }

        // ─── Reference Image ─────────────────────────────────────────────
        private void OnUploadRef(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            // Only the listed extensions are offered. A file that GDI+ cannot read ends up in the
            // catch below, and the earlier reference stays in place.
            dlg.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".bmp", ".tiff"));
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            try
            {
                using (var sys = new System.Drawing.Bitmap(dlg.FileName))
                using (var ms  = new System.IO.MemoryStream())
                {
                    // The reference is stored re-encoded as JPEG whatever its source format.
                    sys.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    _referenceImageJpeg = ms.ToArray();
                    var fname = System.IO.Path.GetFileName(dlg.FileName);
                    // Names over 8 characters are shown as their first 6 characters plus "..";
                    // "reference.jpg" becomes "refere..".
                    _refImageLabel.Text      = fname.Length > 8 ? fname.Substring(0, 6) + ".." : fname;
                    _refImageLabel.TextColor = Color.FromArgb(255, 175, 45, 255);
                    Status("ref: " + fname, Color.FromArgb(255, 175, 45, 255));
                }
            }
            catch (Exception ex) { Status("ref error: " + ex.Message, Red); }
        }

        // ─── Helpers ──────────────────────────────────────────────────────
        private void Status(string msg, Color c)
        {
            // Every status message goes through here, with the colour marking its kind: red for
            // errors, dim for progress, amber or blue for results.
            _statusLabel.Text      = msg;
            _statusLabel.TextColor = c;
        }

        private void SetBusy(bool busy)
        {
            // Recomputes every button from the current state instead of restoring saved values.
            // Render needs a capture in the Render theme or a crop in Form Finding, Save needs a
            // canvas or variations, and Cancel is enabled only while busy.
            _captureBtn.Enabled  = !busy;
            _clearSelBtn.Enabled = !busy && _hasSelection;
            _renderBtn.Enabled   = !busy && (ThemeSel() == "Render" ? _fullCapturePng != null : _croppedJpeg != null);
            _cancelBtn.Enabled   = busy;
            _resetBtn.Enabled    = !busy && _fullCapturePng != null;
            _saveBtn.Enabled     = !busy && (_workingBitmap != null || _ffResults.Count > 0);
        }

        // ─── Static Helpers ───────────────────────────────────────────────
        private static readonly Color BgBar     = Color.FromArgb(0,0,0,255);
        private static readonly Color BgDeep    = Color.FromArgb(0,0,0,255);
        private static readonly Color BgInput   = Color.FromArgb(24, 24, 28, 255);
        private static readonly Color BravotiaRed    = Color.FromArgb(170, 30,  35, 255); // BRAVOTIA brand red
        private static readonly Color Accent    = Color.FromArgb(120,160,255, 255);
        private static readonly Color Amber     = Color.FromArgb(210,175, 80, 255);
        private static readonly Color AmberGlow = Color.FromArgb(230,195,100, 255);
        private static readonly Color Red       = Color.FromArgb(200, 70, 60, 255);
        private static readonly Color Blue      = Color.FromArgb( 80,150,230, 255);
        private static readonly Color TextPrimary = Color.FromArgb(220,220,225, 255);
        private static readonly Color TextDim     = Color.FromArgb(120,120,130, 255);
        private static readonly Color TextMuted   = Color.FromArgb( 80, 80, 90, 255);
        private static readonly Color BorderDim   = Color.FromArgb( 35, 35, 42, 255);

        /// <summary>
        /// Parallel tables indexed by the ratio dropdown; for example, index 1 is "16:9" at
        /// 1365×768. A new ratio has to be added to all three arrays.
        /// </summary>
        private static readonly string[] RatioLabels = { "1:1", "16:9", "4:3" };
        private static readonly int[]    RatioW      = { 1024, 1365, 1024 };
        private static readonly int[]    RatioH      = { 1024,  768,  768 };
        /// <summary>
        /// Order matters: index 0 is what ThemeSel returns for an unset dropdown, and the code
        /// elsewhere compares against these exact strings.
        /// </summary>
        private static readonly string[] ThemeLabels = { "Render", "Form Finding" };

        private static Label SLbl(string t) => new Label {
            Text = t, Font = new Eto.Drawing.Font("Consolas", 6f, FontStyle.Bold),
            TextColor = TextMuted, VerticalAlignment = VerticalAlignment.Center };

        private static Panel VDiv() => new Panel { BackgroundColor = BorderDim, Width = 1, Height = 26 };

        private static DropDown MakeDD(string[] items, int sel, int w)
        {
            var d = new DropDown { BackgroundColor = BgInput }; d.TextColor = TextPrimary;
            d.Width = w;
            foreach (var i in items) d.Items.Add(i);
            // The initial index is clamped to the last item, so an empty list gives -1.
            d.SelectedIndex = Math.Min(sel, items.Length - 1);
            return d;
        }

        private static Button MakeBtn(string text, Color bg, int w)
        {
            var b = new Button { Text = text, BackgroundColor = bg,
                TextColor = TextPrimary, Font = new Eto.Drawing.Font("Consolas", 8f, FontStyle.Bold) };
            b.Width = w; b.Height = 28;
            return b;
        }

        private static Button MakeWinBtn(string text)
        {
            var b = new Button { Text = text,
                BackgroundColor = BgBar,
                TextColor = Color.FromArgb(180,180,190,255),
                Font = new Eto.Drawing.Font("Consolas", 9f, FontStyle.Bold) };
            b.Width = 28; b.Height = 24;
            return b;
        }

        private void OpenSettings()
        {
            // Modal, so the dropdowns are rebuilt only after the dialog closes.
            new SettingsDialog { Owner = this }.ShowModal(this);
            // Refresh dropdowns in case user added/removed entries
            RefreshStyleDropdowns();
        }

        private void RefreshStyleDropdowns()
        {
            // Rebuilds both lists from StudioSettings and reselects each previous entry by its
            // text. If that entry was removed, the first entry is selected instead.
            string studio = StudioSel();
            string rstyle = RenderStyleSel();
            _studioDropDown.Items.Clear();
            foreach (var s in StudioSettings.AllFormStudios()) _studioDropDown.Items.Add(s);
            int si = -1;
            for (int i = 0; i < _studioDropDown.Items.Count; i++)
                if (_studioDropDown.Items[i].Text == studio) { si = i; break; }
            _studioDropDown.SelectedIndex = si >= 0 ? si : 0;

            _renderStyleDropDown.Items.Clear();
            foreach (var s in StudioSettings.AllRenderStyles()) _renderStyleDropDown.Items.Add(s);
            int ri = -1;
            for (int i = 0; i < _renderStyleDropDown.Items.Count; i++)
                if (_renderStyleDropDown.Items[i].Text == rstyle) { ri = i; break; }
            _renderStyleDropDown.SelectedIndex = ri >= 0 ? ri : 0;
        }
    }
}
