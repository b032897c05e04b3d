/*
 * Runs a modal WPF editor in which the user annotates a bitmap with boxes, ellipses, lines,
 * arrows, pen and highlighter strokes, mosaic areas, numbered markers and text, crops it, and gets
 * the composed image back. Edit turns the input into a frozen Bgra32 bitmap, shows the window and
 * returns Result. Annotations live in _items and the shape layer draws them in list order. The
 * overlay layer draws the selection frame, the shape being drawn and the crop preview. Mouse
 * events become document pixel coordinates and flow through PointerDown, PointerMove and
 * PointerUp. Each edit first calls BeginChange, which pushes a deep-cloned snapshot for undo and
 * bumps the version that drives dirty tracking, and Render composes the crop region plus visible
 * annotations at the source DPI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dsafa.WpfColorPicker;
using Tao.Helper;

namespace Tao.Views.Editor
{
    public partial class ImageEditorWindow : Tao.CustomControl.AppWindow
    {
        #region 静态

        /// <summary>预设调色板</summary>
        private static readonly Color[] PresetColors =
        {
            Color.FromRgb(0xFA, 0x51, 0x51), // 红
            Color.FromRgb(0xFA, 0x9D, 0x3B), // 橙
            Color.FromRgb(0xFF, 0xC3, 0x00), // 黄
            Color.FromRgb(0x07, 0xC1, 0x60), // 绿
            Color.FromRgb(0x10, 0xAE, 0xFF), // 青
            Color.FromRgb(0x8D, 0x6C, 0xE9), // 紫
            Color.FromRgb(0x19, 0x19, 0x19), // 黑
            Color.FromRgb(0xFF, 0xFF, 0xFF), // 白
        };

        /// <summary>同步线程上弹出编辑窗口，返回修改后的图片；取消返回 null</summary>
        public static BitmapSource Edit(BitmapSource Image, Window Owner, string Name)
        {
            // Only non-Bgra32 sources are converted, so the editor and PixelSource always work
            // with one pixel layout.
            BitmapSource Source = Image;
            if (Source.Format != PixelFormats.Bgra32)
                Source = new FormatConvertedBitmap(Source, PixelFormats.Bgra32, null, 0);
            // Freezing makes the bitmap unmodifiable, so it can serve as the base image and the
            // mosaic pixel source at the same time.
            var Frozen = new WriteableBitmap(Source);
            Frozen.Freeze();

            var Window = new ImageEditorWindow(Frozen, Name);
            // An owner that isn't loaded yet is not assigned, and the dialog then opens without an
            // owner.
            if (Owner != null && Owner.IsLoaded) Window.Owner = Owner;
            // ShowDialog blocks until the window closes. Result is set only by Done or by the keep
            // branch of the closing prompt, and otherwise stays null.
            Window.ShowDialog();
            return Window.Result;
        }

        #endregion

        #region 状态

        /// <summary>
        /// These bounds apply to DisplayZoom (content scale times monitor DPI scale), so 0.1 means
        /// 10% and 8 means 800% on screen.
        /// </summary>
        private const double MinZoom = 0.1;
        private const double MaxZoom = 8;

        /// <summary>
        /// The frozen base image is drawn under the annotations and is also wrapped by _pixels,
        /// which mosaic annotations receive as their Source.
        /// </summary>
        private readonly BitmapSource _image;
        private readonly PixelSource _pixels;
        /// <summary>
        /// EditorSizes is built once from the start-up DPI. It turns the thickness level into
        /// stroke widths, font sizes, marker radii and mosaic block sizes.
        /// </summary>
        private readonly EditorSizes _sizes;
        /// <summary>
        /// _dpi is fixed at construction and kept at 1 or more; it sizes the window and
        /// EditorSizes. _viewDpi is refreshed on Loaded and DpiChanged and converts between
        /// DisplayZoom and _scale.
        /// </summary>
        private readonly double _dpi;
        private double _viewDpi;
        private readonly string _name;

        /// <summary>最终输出区域（像素）</summary>
        private Rect _crop;

        /// <summary>保存版本号：0 = 未修改</summary>
        private const int _savedVersion = 0;
        /// <summary>
        /// _version names the current state and _versionSeed only grows, so each BeginChange yields
        /// a number never used before. Undoing to the first snapshot brings back version 0 and
        /// clears IsDirty; for example, one edit sets version 1 and undo restores 0.
        /// </summary>
        private int _version;
        private int _versionSeed;

        /// <summary>对象列表，叠放顺序 = 列表顺序</summary>
        private List<Annotation> _items = new List<Annotation>();
        /// <summary>
        /// Both stacks hold deep-cloned snapshots; any new change clears _redo.
        /// </summary>
        private readonly Stack<Snapshot> _undo = new Stack<Snapshot>();
        private readonly Stack<Snapshot> _redo = new Stack<Snapshot>();

        /// <summary>
        /// Holds the tool that was active when Crop was chosen, so ApplyCrop can switch back to it.
        /// </summary>
        private EditorTool _tool = EditorTool.Rectangle;
        private EditorTool _toolBeforeCrop = EditorTool.Rectangle;
        private Color _color = PresetColors[0];
        /// <summary>
        /// The thickness level is parsed from the width buttons' Tag. It starts at 1, matching the
        /// Width1 button checked in the constructor.
        /// </summary>
        private int _level = 1;

        /// <summary>
        /// The selection is checked against _items before drawing or hit testing, so a reference to
        /// an object outside the list is ignored.
        /// </summary>
        private Annotation _selected;

        // 交互
        private bool _dragging;
        /// <summary>
        /// _moving means the current drag moves _selected instead of drawing. _moveStarted records
        /// whether BeginChange already ran for this move, so one drag makes one undo step.
        /// </summary>
        private bool _moving;
        private bool _moveStarted;
        /// <summary>
        /// _dragStart anchors shape and crop drags. _lastPoint is the previous pointer position
        /// during a move, so each MouseMove applies only the delta since the last event.
        /// </summary>
        private Point _dragStart;
        private Point _lastPoint;
        /// <summary>
        /// The shape being drawn lives only in _drawing and on the overlay until release. _cropRect
        /// is the pending crop selection and is null when there is none.
        /// </summary>
        private Annotation _drawing;
        private Rect? _cropRect;

        // 文字编辑
        private TextBox _textBox;
        /// <summary>
        /// _textPos is where new text will go. _editingText is the existing annotation hidden while
        /// its text box is open, or null for new text.
        /// </summary>
        private Point _textPos;
        private TextAnnotation _editingText;

        // 缩放
        private double _scale = 1;
        /// <summary>
        /// Auto-fit stays on until the user zooms by hand. While it is on, resizing and DPI changes
        /// refit the view.
        /// </summary>
        private bool _autoFit = true;
        /// <summary>
        /// Extra horizontal shift for the text box, so its typed text starts where TextAnnotation
        /// draws it.
        /// </summary>
        private const double TextBoxInset = 2;

        // 关闭
        private bool _closeConfirmed;

        /// <summary>
        /// One restorable state: the annotation list, the output rectangle and the version it
        /// carried.
        /// </summary>
        private class Snapshot
        {
            public List<Annotation> Items;
            public Rect Crop;
            public int Version;
        }

        /// <summary>编辑后的图片；未修改或放弃修改时为 null</summary>
        public BitmapSource Result { get; private set; }

        #endregion

        #region 构造

        /// <summary>
        /// Order matters here: the layers get pixel sizes before layout, and the palette and tool
        /// are set up before the first UpdateState. ZoomFit does nothing while Scroller has no
        /// size, which is why the fit is repeated on Loaded.
        /// </summary>
        private ImageEditorWindow(BitmapSource Image, string Name)
        {
            InitializeComponent();
            _image = Image;
            _name = Name;
            // PixelSource wraps the same frozen bitmap that BaseImage shows, so mosaics read the
            // original pixels.
            _pixels = new PixelSource(Image);
            _dpi = Math.Max(1, Dpi.X);
            _viewDpi = _dpi;
            _sizes = new EditorSizes(_dpi);
            // The output area starts as the whole image in pixel units.
            _crop = new Rect(0, 0, Image.PixelWidth, Image.PixelHeight);

            BaseImage.Source = Image;
            // All three layers are sized in image pixels, so document coordinates equal pixel
            // coordinates and the on-screen size comes only from SurfaceScale.
            foreach (var Layer in new FrameworkElement[] { BaseImage, ShapeLayer, OverlayLayer })
            {
                Layer.Width = Image.PixelWidth;
                Layer.Height = Image.PixelHeight;
            }
            // The layers call these methods back whenever they are invalidated.
            ShapeLayer.Draw = DrawShapes;
            OverlayLayer.Draw = DrawOverlay;

            BuildPalette();
            Width1.IsChecked = true;
            // SelectTool only checks the radio button whose Tag matches; _tool itself is not
            // assigned there.
            SelectTool(EditorTool.Rectangle);
            FitWindowToImage();
            UpdateCropLayout();
            UpdateState();

            PreviewKeyDown += OnPreviewKeyDown;
            Closing += OnClosing;
            Loaded += (S, E) =>
            {
                // Reads the DPI scale of the monitor the loaded window is on, then fits now that
                // Scroller has a real size.
                _viewDpi = Math.Max(1, Dpi.For(this).X);
                ZoomFit();
                Focus();
            };
            DpiChanged += (S, E) =>
            {
                // The on-screen zoom is read with the old DPI scale and reapplied with the new
                // one. For example, 100% at scale 1.5 means _scale 0.667, and after moving to
                // scale 1, SetZoom(1) makes _scale 1, so the image still shows at 100%.
                double DisplayCache = DisplayZoom;
                _viewDpi = Math.Max(1, E.NewDpi.DpiScaleX);
                if (_autoFit) ZoomFit();
                else SetZoom(DisplayCache);
            };
        }

        /// <summary>按图片尺寸调窗口大小</summary>
        private void FitWindowToImage()
        {
            Rect Work = SystemParameters.WorkArea;
            // Ideal size is the image size in DIPs plus the chrome allowances. A 1600×900 image at
            // DPI scale 2 gives 880 wide (800+80) and 658 high (450+208). Each is then capped at
            // 90% of the work area and floored at the minimum window size.
            double IdealWidth = _image.PixelWidth / _dpi + 80;
            double IdealHeight = _image.PixelHeight / _dpi
                               + 52 // 顶栏
                               + 52 // 底栏
                               + 34 // 标题栏
                               + 70; // 画面边框 + 留白
            Width = Math.Max(MinWidth, Math.Min(IdealWidth, Work.Width * 0.9));
            Height = Math.Max(MinHeight, Math.Min(IdealHeight, Work.Height * 0.9));
        }

        #endregion

        #region 保存版本 / 撤销

        /// <summary>
        /// Dirty means the current state differs from the untouched image. Version 0 comes back
        /// only through undo or redo.
        /// </summary>
        private bool IsDirty => _version != _savedVersion;

        /// <summary>
        /// Each annotation is cloned, while the crop Rect is a struct and is copied by assignment.
        /// </summary>
        private Snapshot Capture() => new Snapshot
        {
            // 逐项克隆，撤销/重做不能互相影响
            Items = _items.Select(M => M.Clone()).ToList(),
            Crop = _crop,
            Version = _version,
        };

        /// <summary>每次修改调用一次：新建(拖动结束)、移动(首次位移前)、改色、删除</summary>
        private void BeginChange()
        {
            // The snapshot is taken before the mutation, so it is the state undo returns to.
            // Callers must therefore call this before changing _items, an item or _crop.
            _undo.Push(Capture());
            _redo.Clear();
            // Pre-increment: the first change gives 1 and the next 2. After undoing to 1 and
            // making a new edit, the version becomes 3, not 2, so it cannot match an older state.
            _version = ++_versionSeed;
            UpdateState();
        }

        private void Restore(Snapshot S)
        {
            // The crop is compared before assignment, so layout and fit are redone only when the
            // output area actually differs.
            bool CropChanged = S.Crop != _crop;
            // The popped snapshot's list is adopted directly, and the selection is dropped because
            // it refers to an object of the replaced list.
            _items = S.Items;
            _crop = S.Crop;
            _version = S.Version;
            _selected = null;
            if (CropChanged)
            {
                UpdateCropLayout();
                ZoomFit();
            }
            Redraw();
            UpdateState();
        }

        private void Undo()
        {
            // The pending drag, text and crop selection end first so they don't overlay the
            // restored state. Committing text calls BeginChange, which pushes a snapshot, so undo
            // while typing commits the text and at once undoes it.
            CancelDrag();
            CommitText();
            CancelCropSelection();
            if (_undo.Count == 0) return;
            // The current state goes onto the opposite stack before restoring, so the step can be
            // reversed.
            _redo.Push(Capture());
            Restore(_undo.Pop());
        }

        private void Redo()
        {
            // Same clean-up as Undo. If CommitText records a change here, its BeginChange clears
            // _redo and the Count check below returns.
            CancelDrag();
            CommitText();
            CancelCropSelection();
            if (_redo.Count == 0) return;
            _undo.Push(Capture());
            Restore(_redo.Pop());
        }

        private void UpdateState()
        {
            // Buttons and the dirty dot mirror the stacks, the selection and IsDirty; every state
            // change ends by calling this.
            BtnUndo.IsEnabled = _undo.Count > 0;
            BtnRedo.IsEnabled = _redo.Count > 0;
            BtnDelete.IsEnabled = _selected != null;
            DirtyDot.Visibility = IsDirty ? Visibility.Visible : Visibility.Collapsed;

            // Without a name, a localized untitled text is shown in both title places.
            string FileName = string.IsNullOrEmpty(_name) ? Tr.Get("EditorUntitled") : _name;
            TxtTitle.Text = FileName;
            Title = FileName + " - " + Tr.Get("EditorWindowTitle");
        }

        #endregion

        #region 渲染

        private void Redraw()
        {
            // Both layers are invalidated because a change can affect stored items and the
            // selection frame alike.
            ShapeLayer.InvalidateVisual();
            OverlayLayer.InvalidateVisual();
        }

        private void SetSelected(Annotation A)
        {
            _selected = A;
            // Only the overlay is redrawn, since the shapes themselves are unchanged.
            OverlayLayer.InvalidateVisual(); // 选择框画在覆盖层
            UpdateState();
        }

        /// <summary>叠放层回调：按列表顺序画未隐藏的对象</summary>
        private void DrawShapes(DrawingContext Dc)
        {
            // The monitor's pixels-per-DIP is passed to each item's Render; Render() passes 1
            // instead.
            double Ppd = PixelsPerDip;
            foreach (var Item in _items)
                if (!Item.Hidden) Item.Render(Dc, Ppd);
        }

        /// <summary>覆盖层回调：选择框 + 预览图元 + 裁剪框</summary>
        private void DrawOverlay(DrawingContext Dc)
        {
            // Lw is one screen unit in document units. At _scale 2 it is 0.5, so frames keep the
            // same on-screen thickness at any zoom.
            double Lw = 1.0 / _scale;

            // The preview shape is drawn first, so the selection frame and crop dimming lie above
            // it.
            _drawing?.Render(Dc, PixelsPerDip);

            if (_selected != null && !_selected.Hidden && _items.Contains(_selected))
            {
                Rect Bounds = _selected.Bounds;
                if (!Bounds.IsEmpty)
                {
                    // The frame sits 4 screen units outside the bounds. A white halo under the
                    // dashed accent line keeps it visible on dark and light images.
                    Bounds.Inflate(4 * Lw, 4 * Lw);
                    var Halo = new Pen(Brushes.White, 2.5 * Lw);
                    Pen Dash = new Pen(FindResource("Brush.Accent") as Brush, 1.5 * Lw)
                    {
                        DashStyle = new DashStyle(new double[] { 3, 2 }, 0),
                    };
                    Dc.DrawRectangle(null, Halo, Bounds);
                    Dc.DrawRectangle(null, Dash, Bounds);
                }
            }

            if (_tool == EditorTool.Crop && _cropRect is Rect R)
            {
                // 外部变暗、内部无遮罩
                var Dim = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(_crop), new RectangleGeometry(R));
                Dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(0x80, 0x00, 0x00, 0x00)), null, Dim);
                Dc.DrawRectangle(null, new Pen(Brushes.White, 3 * Lw), R);
                Dc.DrawRectangle(null, new Pen(FindResource("Brush.Accent") as Brush, 1.5 * Lw), R);
            }
        }

        /// <summary>合成最终输出：底图裁剪区 + 全部标注 → Pbgra32 + 原始 DPI</summary>
        private BitmapSource Render()
        {
            // An open text box is committed first, so its text appears in the output.
            CommitText();
            // Crop edges are whole pixels (full image or rounded in ApplyCrop), so rounding here
            // only removes floating-point error.
            int W = (int)Math.Round(_crop.Width);
            int H = (int)Math.Round(_crop.Height);

            var Draw = new DrawingVisual();
            // Nearest-neighbour scaling keeps base pixels unsmoothed when drawn 1:1.
            RenderOptions.SetBitmapScalingMode(Draw, BitmapScalingMode.NearestNeighbor);
            using (DrawingContext Dc = Draw.RenderOpen())
            {
                // The translation moves the crop's top-left to (0,0). The whole image is drawn,
                // and whatever lies outside W×H falls off the target.
                Dc.PushTransform(new TranslateTransform(-_crop.X, -_crop.Y));
                Dc.DrawImage(_image, new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
                foreach (var Item in _items)
                    if (!Item.Hidden) Item.Render(Dc, 1);
                Dc.Pop();
            }

            // Rendering at 96 DPI makes one DIP equal one pixel, so the W×H target matches the
            // crop in pixels; the real DPI is set afterwards.
            var Bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            Bmp.Render(Draw);

            // Pbgra32 uses 4 bytes per pixel, so a width of 300 gives a stride of 1200 and a
            // buffer of 1200×H bytes.
            int Stride = W * 4;
            var Pixels = new byte[Stride * H];
            Bmp.CopyPixels(Pixels, Stride, 0);
            // The pixels are rewrapped with the source DPI run through ValidDpi and then frozen,
            // so the caller gets an unmodifiable bitmap.
            var Result = BitmapSource.Create(W, H,
                EditorImageIO.ValidDpi(_image.DpiX), EditorImageIO.ValidDpi(_image.DpiY),
                PixelFormats.Pbgra32, null, Pixels, Stride);
            Result.Freeze();
            return Result;
        }

        #endregion

        #region 调色板 / 工具

        private void BuildPalette()
        {
            // Each preset becomes a radio swatch in one group. Its hex RGB tooltip also serves as
            // its automation name, and the first swatch starts checked to match _color.
            foreach (Color C in PresetColors)
            {
                var Dot = new RadioButton
                {
                    Style = (Style)FindResource("EditorSwatchStyle"),
                    GroupName = "EditorColor",
                    Background = new SolidColorBrush(C),
                    ToolTip = $"#{C.R:X2}{C.G:X2}{C.B:X2}",
                };
                AutomationProperties.SetName(Dot, Dot.ToolTip as string);
                Dot.Click += Swatch_Click;
                ColorPanel.Children.Add(Dot);
            }
            ((RadioButton)ColorPanel.Children[0]).IsChecked = true;
        }

        private void SelectTool(EditorTool Tool)
        {
            // The enum name is compared with each button's Tag. If none matches, nothing changes.
            foreach (var Btn in ToolPanel.Children.OfType<RadioButton>())
            {
                if ((Btn.Tag as string) == Tool.ToString())
                {
                    Btn.IsChecked = true;
                    return;
                }
            }
        }

        private void Tool_Checked(object Sender, RoutedEventArgs E)
        {
            // Senders that aren't radio buttons, or whose Tag doesn't parse to EditorTool, are
            // ignored.
            if (!(Sender is RadioButton Btn)) return;
            if (!Enum.TryParse(Btn.Tag as string, out EditorTool Tool)) return;

            // Pending text, drags and crop selections are settled before switching, so nothing
            // from the old tool carries over.
            CommitText();
            CancelDrag();
            CancelCropSelection();
            // Recorded only when entering Crop from another tool, so re-selecting Crop cannot
            // overwrite it with Crop.
            if (Tool == EditorTool.Crop && _tool != EditorTool.Crop)
                _toolBeforeCrop = _tool;
            // Only the Select tool keeps the current selection.
            if (Tool != EditorTool.Select) SetSelected(null);

            _tool = Tool;
            // Text gets an I-beam, Select an arrow and every drawing tool or Crop a crosshair.
            Surface.Cursor = Tool == EditorTool.Text ? Cursors.IBeam
                           : Tool == EditorTool.Select ? Cursors.Arrow : Cursors.Cross;
            switch (Tool)
            {
                case EditorTool.Select: TxtHint.Text = Tr.Get("EditorHintSelect"); break;
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                case EditorTool.Arrow:
                case EditorTool.Line: TxtHint.Text = Tr.Get("EditorHintShape"); break;
                case EditorTool.Text: TxtHint.Text = Tr.Get("EditorHintText"); break;
                case EditorTool.Marker: TxtHint.Text = Tr.Get("EditorHintMarker"); break;
                case EditorTool.Crop: TxtHint.Text = Tr.Get("EditorHintCrop"); break;
                default: TxtHint.Text = ""; break;
            }
            OverlayLayer.InvalidateVisual();
        }

        #endregion

        #region 颜色 / 粗细

        private void Swatch_Click(object Sender, RoutedEventArgs E)
        {
            // The colour is read from the swatch's Background, so preset swatches and the custom
            // swatch share this handler.
            if (Sender is RadioButton Btn && Btn.Background is SolidColorBrush B)
                SetColor(B.Color);
        }

        /// <summary>文字编辑中直接改 TextBox.Foreground；否则赋给选中对象</summary>
        private void SetColor(Color C)
        {
            // _color is always updated, so the next new shape or text uses it.
            _color = C;
            if (_textBox != null)
            {
                // While text is being edited, only the box colour changes; CommitText later reads
                // it back and decides whether it counts as a change.
                _textBox.Foreground = new SolidColorBrush(C);
            }
            else if (_selected != null && _selected.SupportsColor && _selected.Color != C)
            {
                // Reached only when the colour differs, so clicking the current colour adds no
                // undo step.
                BeginChange();
                _selected.Color = C;
                Redraw();
            }
        }

        private void CustomColor_Click(object Sender, RoutedEventArgs E)
        {
            // The picker starts at the current colour, and cancelling leaves everything as it was.
            var Dialog = new ColorPickerDialog(_color) { Owner = this };
            if (Dialog.ShowDialog() != true) return;
            Color C = Dialog.Color;
            // Alpha is forced to opaque; the picker's transparency is dropped.
            C.A = 0xFF;
            CustomSwatch.Background = new SolidColorBrush(C);
            CustomSwatch.ToolTip = $"#{C.R:X2}{C.G:X2}{C.B:X2}";
            CustomSwatch.Visibility = Visibility.Visible;
            CustomSwatch.IsChecked = true;
            SetColor(C);
        }

        private void Width_Click(object Sender, RoutedEventArgs E)
        {
            // The level comes from the button Tag, and a non-numeric Tag is ignored.
            if (!(Sender is RadioButton Btn) || !int.TryParse(Btn.Tag as string, out int Level)) return;
            _level = Level;

            if (_textBox != null)
            {
                // During text editing only the box's font size changes; otherwise the selected
                // object takes the level as a recorded change.
                _textBox.FontSize = _sizes.FontSize(Level);
            }
            else if (_selected != null)
            {
                BeginChange();
                _selected.ApplyLevel(Level, _sizes);
                Redraw();
            }
        }

        #endregion

        #region 命中 / 修改动作

        private void Undo_Click(object Sender, RoutedEventArgs E) => Undo();
        private void Redo_Click(object Sender, RoutedEventArgs E) => Redo();
        private void Delete_Click(object Sender, RoutedEventArgs E) => DeleteSelected();

        private void DeleteSelected()
        {
            // With no selection this is a no-op. BeginChange runs before removal, so undo brings
            // the object back.
            if (_selected == null) return;
            BeginChange();
            _items.Remove(_selected);
            SetSelected(null);
            Redraw();
        }

        /// <summary>4 个屏幕像素折算为内容坐标</summary>
        private double Tolerance => 4.0 / _scale;

        /// <summary>按列表逆序（顶层优先），跳过隐藏对象</summary>
        private Annotation HitTest(Point P)
        {
            // The list is walked from the end because later items are drawn on top. Of two
            // overlapping boxes, the later one wins.
            for (int I = _items.Count - 1; I >= 0; I--)
            {
                Annotation Item = _items[I];
                if (!Item.Hidden && Item.HitTest(P, Tolerance)) return Item;
            }
            return null;
        }

        /// <summary>
        /// Only the current selection is tested, and only while it is still in the list.
        /// </summary>
        private bool HitSelected(Point P)
            => _selected != null && _items.Contains(_selected) && _selected.HitTest(P, Tolerance);

        /// <summary>指针位置钳进底图内容坐标系，不伸出图像边界</summary>
        private Point ClampToImage(Point P)
        {
            // Clamps to the current output area, not the whole image. With crop (100,50,200,100),
            // the point (-10,400) becomes (100,150).
            return new Point(Math.Max(_crop.Left, Math.Min(_crop.Right, P.X)),
                             Math.Max(_crop.Top,  Math.Min(_crop.Bottom, P.Y)));
        }

        /// <summary>文档坐标系下的指针位置，与 ZoomLevel 无关</summary>
        private Point DocPoint(MouseEventArgs E)
            => E.GetPosition(ShapeLayer);

        #endregion

        #region 画布交互

        private void Surface_MouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
        {
            // The click is consumed and the window focused, and ClickCount is passed on so
            // double-clicks can be told apart.
            E.Handled = true;
            Focus();
            PointerDown(DocPoint(E), E.ClickCount);
        }

        /// <summary>指针按下，已转换为文档坐标</summary>
        private void PointerDown(Point P, int ClickCount)
        {
            // A click while a text box is open only commits it. No drag starts, because the method
            // returns before _dragging is set.
            if (_textBox != null) { CommitText(); return; }

            switch (_tool)
            {
                case EditorTool.Select:
                    // A double-click on text opens it for editing instead of moving it. The first
                    // click of that double-click has already selected it.
                    if (ClickCount == 2 && HitTest(P) is TextAnnotation HitTextObj)
                    {
                        BeginEditText(HitTextObj);
                        return;
                    }
                    // Clicking empty space clears the selection and starts no drag. A hit object
                    // is selected and then dragged.
                    Annotation Hit = HitTest(P);
                    SetSelected(Hit);
                    if (Hit == null) return;
                    StartMove(P);
                    break;

                case EditorTool.Text:
                    // The Text tool edits text it hits and otherwise opens a new box; both return
                    // without starting a drag.
                    if (HitTest(P) is TextAnnotation NewTextHit) { BeginEditText(NewTextHit); return; }
                    BeginNewText(P);
                    return;

                case EditorTool.Marker:
                    // Pressing on the selected object drags it; anywhere else a new marker is
                    // placed.
                    if (HitSelected(P))
                    {
                        StartMove(P);
                    }
                    else
                    {
                        BeginChange();
                        // The next number is the highest existing one plus 1, or 1 when there are
                        // none. Markers 1, 2 and 5 give 6, and deleting every marker restarts at
                        // 1.
                        int Number = _items.OfType<MarkerAnnotation>().Select(M => M.Number).DefaultIfEmpty(0).Max() + 1;
                        var Marker = new MarkerAnnotation
                        {
                            Center = P,
                            Number = Number,
                            Radius = _sizes.MarkerRadius(_level),
                            Color = _color,
                        };
                        _items.Add(Marker);
                        SetSelected(Marker);
                        Redraw();
                        // StartMove resets _moveStarted to false, so the assignment below must
                        // come after it.
                        StartMove(P);
                        _moveStarted = true; // 落点移动属于"新建"，只算一次修改
                    }
                    break;

                case EditorTool.Crop:
                    // A double-click inside the pending selection applies it. Otherwise a fresh
                    // selection starts at the clamped point and the old one is dropped.
                    if (ClickCount == 2 && _cropRect is Rect R && R.Contains(P))
                    {
                        ApplyCrop();
                        return;
                    }
                    _dragStart = ClampToImage(P);
                    _cropRect = null;
                    UpdateCropChip();
                    break;

                default:
                    if (HitSelected(P))
                    {
                        StartMove(P);
                    }
                    else
                    {
                        SetSelected(null);
                        // Only mosaic starts are clamped to the output area; other shapes may
                        // start beyond it.
                        _dragStart = (_tool == EditorTool.Mosaic) ? ClampToImage(P) : P;
                        // CreateShape returns null for tools without a shape, and the drag then
                        // does nothing until release.
                        _drawing = CreateShape(_dragStart);
                        OverlayLayer.InvalidateVisual();
                    }
                    break;
            }
            // Every branch that didn't return ends here. Capturing the mouse keeps move and up
            // events coming when the pointer leaves the surface.
            _dragging = true;
            Surface.CaptureMouse();
        }

        private void StartMove(Point P)
        {
            _moving = true;
            _moveStarted = false;
            _lastPoint = P;
        }

        private void Surface_MouseMove(object Sender, MouseEventArgs E)
            => PointerMove(DocPoint(E), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));

        private void PointerMove(Point P, bool Shift)
        {
            if (!_dragging)
            {
                // With no button pressed, movement only updates the cursor.
                UpdateHoverCursor(P);
                return;
            }

            if (_moving)
            {
                // Moves apply the delta since the last event. Shifts under 0.01 (squared length
                // 1e-4) are ignored, so a click without motion never calls BeginChange.
                Vector V = P - _lastPoint;
                if (V.LengthSquared < 1e-4 || _selected == null) return;
                if (!_moveStarted) { BeginChange(); _moveStarted = true; }
                _selected.Move(V);
                _lastPoint = P;
                Redraw();
                return;
            }

            if (_tool == EditorTool.Crop)
            {
                // The end is clamped, and Rect(Point,Point) normalizes corners, so dragging up or
                // left works too.
                Point End = ClampToImage(P);
                _cropRect = new Rect(_dragStart, End);
                OverlayLayer.InvalidateVisual();
                UpdateCropChip();
            }
            else if (_drawing != null)
            {
                // Shift is read on every move, so pressing or releasing it mid-drag changes the
                // constraint right away.
                UpdateShape(_drawing, P, Shift);
                OverlayLayer.InvalidateVisual();
            }
        }

        private void Surface_MouseLeftButtonUp(object Sender, MouseButtonEventArgs E)
            => PointerUp();

        private void PointerUp()
        {
            // A button release without an active drag is ignored.
            if (!_dragging) return;
            // FinishDrag runs before the capture is released. The LostMouseCapture that follows
            // then sees _dragging false and does nothing.
            FinishDrag();
            Surface.ReleaseMouseCapture();
        }

        private void Surface_LostMouseCapture(object Sender, MouseEventArgs E)
        {
            // Covers capture lost without a button release, so the drag still ends and its shape
            // is kept or discarded.
            if (_dragging) FinishDrag();
        }

        private void FinishDrag()
        {
            _dragging = false;
            // A move has already been recorded in PointerMove, so ending it needs nothing more.
            if (_moving)
            {
                _moving = false;
                return;
            }

            // 裁剪框过小视为单击，丢弃选区
            if (_tool == EditorTool.Crop)
            {
                // Selections under 4 pixels wide or tall count as a click and are dropped. Larger
                // ones stay pending until applied.
                if (_cropRect is Rect R && (R.Width < 4 || R.Height < 4)) _cropRect = null;
                OverlayLayer.InvalidateVisual();
                UpdateCropChip();
                return;
            }

            Annotation Shape = _drawing;
            _drawing = null;

            // 太小（单击）=无意义图元，丢弃
            if (Shape != null && IsMeaningful(Shape))
            {
                // BeginChange runs only here, so drawing previews never add undo steps and a
                // discarded shape leaves the version unchanged.
                BeginChange();
                _items.Add(Shape);
                SetSelected(Shape);
            }
            Redraw();
        }

        /// <summary>放弃进行中的拖动（撤销/重做、切换工具、Esc）</summary>
        private void CancelDrag()
        {
            // Nothing to cancel unless a drag is in progress. Unlike FinishDrag, the shape being
            // drawn is thrown away.
            if (!_dragging) return;
            _dragging = false;
            _moving = false;
            _drawing = null;
            Surface.ReleaseMouseCapture();
            Redraw();
        }

        /// <summary>无按键时按命中对象给光标反馈，减少"看得见摸不着"</summary>
        private void UpdateHoverCursor(Point P)
        {
            switch (_tool)
            {
                case EditorTool.Select:
                    // Select shows the move cursor over any object it would hit.
                    Surface.Cursor = HitTest(P) != null ? Cursors.SizeAll : Cursors.Arrow;
                    break;
                case EditorTool.Text:
                    Surface.Cursor = Cursors.IBeam;
                    break;
                case EditorTool.Crop:
                    Surface.Cursor = Cursors.Cross;
                    break;
                default:
                    // Drawing tools show the move cursor only over the selected object, matching
                    // PointerDown, which moves only the selection.
                    Surface.Cursor = HitSelected(P) ? Cursors.SizeAll : Cursors.Cross;
                    break;
            }
        }

        private Annotation CreateShape(Point P)
        {
            switch (_tool)
            {
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                    // Boxes and lines start at zero size at the press point, and UpdateShape
                    // stretches them.
                    return new BoxAnnotation { IsEllipse = (_tool == EditorTool.Ellipse), Rect = new Rect(P, P),
                                               Thickness = _sizes.Stroke(_level), Color = _color };
                case EditorTool.Arrow:
                case EditorTool.Line:
                    return new LineAnnotation { IsArrow = (_tool == EditorTool.Arrow), Start = P, End = P,
                                                Thickness = _sizes.Stroke(_level), Color = _color };
                case EditorTool.Pen:
                case EditorTool.Highlighter:
                    var Pen = new PenAnnotation { IsHighlighter = (_tool == EditorTool.Highlighter), Color = _color };
                    // Pen width comes from ApplyLevel rather than Stroke, and the press point is
                    // the stroke's first point.
                    Pen.ApplyLevel(_level, _sizes);
                    Pen.Points.Add(P);
                    return Pen;
                case EditorTool.Mosaic:
                    // Mosaics get the shared pixel source and a level-based block size, and no
                    // colour.
                    return new MosaicAnnotation { Source = _pixels, Rect = new Rect(P, P),
                                                  BlockSize = _sizes.MosaicBlock(_level) };
                default:
                    return null;
            }
        }

        /// <summary>拖动中更新图元终点；按住 Shift 时在文档坐标系内约束角度/比例</summary>
        private void UpdateShape(Annotation Shape, Point P, bool Shift)
        {
            switch (Shape)
            {
                case BoxAnnotation Box:
                    if (Shift)
                    {
                        // 等比例：取正方形
                        Vector D = P - _dragStart;
                        // The side is the larger of |dx| and |dy| with signs kept. A drag of
                        // (30,-10) becomes (30,-30).
                        double Side = Math.Max(Math.Abs(D.X), Math.Abs(D.Y));
                        P = _dragStart + new Vector(Math.Sign(D.X) * Side, Math.Sign(D.Y) * Side);
                    }
                    Box.Rect = new Rect(_dragStart, P);
                    break;

                case LineAnnotation Line:
                    if (Shift)
                    {
                        // 角度吸附到 45° 网格；文档是等比缩放的
                        Vector D = P - _dragStart;
                        // The angle rounds to the nearest multiple of 45° and the length is kept.
                        // A drag of (10,4) is at about 21.8°, rounds to 0°, and ends at about
                        // (10.77,0).
                        double Angle = Math.Round(Math.Atan2(D.Y, D.X) / (Math.PI / 4)) * (Math.PI / 4);
                        P = _dragStart + new Vector(Math.Cos(Angle), Math.Sin(Angle)) * D.Length;
                    }
                    Line.End = P;
                    break;

                case PenAnnotation Pen:
                    Point Last = Pen.Points[Pen.Points.Count - 1];
                    // Points closer than 0.75 px to the previous one are skipped to keep strokes
                    // from piling up points.
                    if ((P - Last).Length >= 0.75) Pen.Points.Add(P);
                    break;

                case MosaicAnnotation Mosaic:
                    // The start was already clamped in PointerDown, so the whole mosaic stays
                    // inside the output area.
                    Mosaic.Rect = new Rect(_dragStart, ClampToImage(P)); // 不生成越界效果
                    break;
            }
        }

        /// <summary>单击不生成图元；画笔不受此限</summary>
        private static bool IsMeaningful(Annotation A)
        {
            switch (A)
            {
                // Boxes and mosaics need at least 2×2 pixels and lines at least 3 pixels of
                // length; pen strokes and other kinds always count.
                case BoxAnnotation Box: return Box.Rect.Width >= 2 && Box.Rect.Height >= 2;
                case LineAnnotation Line: return (Line.End - Line.Start).Length >= 3;
                case MosaicAnnotation Mosaic: return Mosaic.Rect.Width >= 2 && Mosaic.Rect.Height >= 2;
                default: return true;
            }
        }

        #endregion

        #region 绘制几何

        /// <summary>当前显示器的每 DIP 像素数</summary>
        private double PixelsPerDip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

        #endregion

        #region 文字工具

        private void BeginNewText(Point P)
        {
            SetSelected(null);
            // New text uses the current colour and the font size for the current level.
            ShowTextBox(P, "", _color, _sizes.FontSize(_level), null);
        }

        private void BeginEditText(TextAnnotation Text)
        {
            SetSelected(null);
            // The original is hidden so it isn't drawn under its own text box; CommitText shows it
            // again.
            Text.Hidden = true;
            ShapeLayer.InvalidateVisual();
            ShowTextBox(Text.Position, Text.Text, Text.Color, Text.FontSize, Text);
        }

        private void ShowTextBox(Point Position, string Text, Color Color, double Size,
                                 TextAnnotation Editing)
        {
            _editingText = Editing;
            _textPos = Position;
            // A border of 1/_scale is one screen unit thick; SetZoom keeps it so after zooming.
            double BoxLine = 1.0 / _scale;
            _textBox = new TextBox
            {
                Style = (Style)FindResource("EditorTextBoxStyle"),
                Text = Text,
                FontFamily = TextAnnotation.Font,
                FontSize = Size,
                Foreground = new SolidColorBrush(Color),
                BorderBrush = FindResource("Brush.Accent") as Brush,
                BorderThickness = new Thickness(BoxLine),
                MinWidth = Size,
                Padding = new Thickness(0),
            };
            // 输入框的文字起点和 DrawText 一致（边框 + 内边距补偿）
            Canvas.SetLeft(_textBox, Position.X - BoxLine - TextBoxInset);
            Canvas.SetTop(_textBox, Position.Y - BoxLine);
            Doc.Children.Add(_textBox);
            // The local copy lets the deferred focus check that this box is still the open one; a
            // commit or a new box in between replaces _textBox.
            TextBox Box = _textBox;
            // Focus is deferred to Input priority, so it runs after the box has been added to the
            // canvas.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!ReferenceEquals(Box, _textBox)) return;
                Box.Focus();
                Box.CaretIndex = Box.Text.Length;
            }));
        }

        private void CommitText()
        {
            if (_textBox == null) return;
            TextBox Box = _textBox;
            // _textBox is cleared before anything else, so a nested call to CommitText returns at
            // once.
            _textBox = null;
            Doc.Children.Remove(Box);

            // Trailing line breaks are dropped, and whitespace-only text counts as empty.
            string Text = (Box.Text ?? "").TrimEnd('\r', '\n');
            bool Empty = string.IsNullOrWhiteSpace(Text);
            // The colour comes from the box itself, since SetColor may have changed it while
            // typing; _color is only the fallback.
            Color C = (Box.Foreground as SolidColorBrush)?.Color ?? _color;
            double Size = Box.FontSize;

            TextAnnotation Editing = _editingText;
            _editingText = null;

            if (Editing != null)
            {
                // 编辑既有文字：无改动 → 维持原状（不算编辑）；清空 → 删除
                Editing.Hidden = false;
                // Font size is compared with a 0.01 tolerance. Clearing an existing text makes the
                // text differ, so a change is recorded and the object removed.
                if (Editing.Text != Text || Editing.Color != C || Math.Abs(Editing.FontSize - Size) > 0.01)
                {
                    BeginChange();
                    if (Empty) _items.Remove(Editing);
                    else { Editing.Text = Text; Editing.Color = C; Editing.FontSize = Size; SetSelected(Editing); }
                }
            }
            else if (!Empty)
            {
                // 提交新文字：一次编辑会话 = 一次可撤销修改
                BeginChange();
                // The text is placed where the box was opened, not at the current pointer.
                var New = new TextAnnotation { Position = _textPos, Text = Text, Color = C, FontSize = Size };
                _items.Add(New);
                SetSelected(New);
            }
            // Empty && 新建 → 不改版本，视同未发生
            Redraw();
            // Focus goes back to the window so single-key shortcuts work again.
            Focus();
        }

        #endregion

        #region 裁剪

        /// <summary>按输出区域设置画布尺寸与内容偏移</summary>
        private void UpdateCropLayout()
        {
            // The surface takes the crop size and the content shifts by the negative crop origin.
            // A crop at (100,50) moves the content 100 left and 50 up.
            Surface.Width = _crop.Width;
            Surface.Height = _crop.Height;
            Doc.RenderTransform = new TranslateTransform(-_crop.X, -_crop.Y);
            // The size label shows whole pixels of the output area.
            TxtSize.Text = Tr.Format("EditorImageSize", (int)_crop.Width, (int)_crop.Height);
        }

        private void ApplyCrop()
        {
            if (!(_cropRect is Rect R)) return;

            // 取整到像素，并限制在当前输出区域内
            double L = Math.Round(Math.Max(_crop.Left, R.Left));
            double T = Math.Round(Math.Max(_crop.Top, R.Top));
            double Rt = Math.Round(Math.Min(_crop.Right, R.Right));
            double B = Math.Round(Math.Min(_crop.Bottom, R.Bottom));
            if (Rt - L < 2 || B - T < 2) return;

            // Recorded as a change, so undo restores the old crop and Restore redoes layout and
            // fit.
            BeginChange();
            _crop = new Rect(L, T, Rt - L, B - T);
            _cropRect = null;
            UpdateCropLayout();
            UpdateCropChip();
            // Returns to the previous tool, falling back to Select if that tool was Crop.
            SelectTool(_toolBeforeCrop == EditorTool.Crop ? EditorTool.Select : _toolBeforeCrop);
            _autoFit = true; // 画面开始按新输出区域展示
            // The fit is deferred to Loaded priority so it runs after the new surface size has
            // been laid out.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ZoomFit));
        }

        private void CancelCropSelection()
        {
            // Without a pending selection there is nothing to clear or redraw.
            if (_cropRect == null) return;
            _cropRect = null;
            OverlayLayer.InvalidateVisual();
            UpdateCropChip();
        }

        private void CropApply_Click(object Sender, RoutedEventArgs E) => ApplyCrop();
        private void CropCancel_Click(object Sender, RoutedEventArgs E) => CancelCropSelection();

        /// <summary>裁剪尺寸标签：贴在选区右下并实时更新</summary>
        private void UpdateCropChip()
        {
            // The chip appears only with the Crop tool and a pending selection.
            if (_tool != EditorTool.Crop || !(_cropRect is Rect R))
            {
                CropChip.Visibility = Visibility.Collapsed;
                return;
            }

            TxtCropSize.Text = $"{Math.Round(R.Width)} × {Math.Round(R.Height)}";
            CropChip.Visibility = Visibility.Visible;
            // Measuring with unlimited space gives the chip's natural size before it is placed.
            CropChip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var ChipSize = CropChip.DesiredSize;

            // 框底边缘换算为 ChipCanvas 坐标
            Point BottomRight = ShapeLayer.TranslatePoint(new Point(R.Right, R.Bottom), ChipCanvas);
            double Left = BottomRight.X - ChipSize.Width; // 右对齐框右边缘
            double Top = BottomRight.Y + 8;

            // 下方放不下时翻到框底边上方
            if (Top + ChipSize.Height > ChipCanvas.ActualHeight - 4)
                Top = BottomRight.Y - ChipSize.Height - 8;
            // After the optional flip, the chip is clamped to keep a 4-unit margin inside
            // ChipCanvas.
            Left = Math.Max(4, Math.Min(ChipCanvas.ActualWidth - ChipSize.Width - 4, Left));
            Top = Math.Max(4, Math.Min(ChipCanvas.ActualHeight - ChipSize.Height - 4, Top));
            Canvas.SetLeft(CropChip, Left);
            Canvas.SetTop(CropChip, Top);
        }

        #endregion

        #region 缩放

        /// <summary>真实显示比例 = 内容缩放 × 显示器 DPI 缩放</summary>
        private double DisplayZoom => _scale * _viewDpi;

        /// <param name="Anchor">滚轮缩放时持稳指针下的内容点（控件坐标系）</param>
        private void SetZoom(double Display, Point? Anchor = null)
        {
            // The requested zoom is clamped to 10%..800% first.
            Display = Math.Max(MinZoom, Math.Min(MaxZoom, Display));
            // 缩放前记下指针下的内容点
            Point AnchorContent = default;
            // The anchor is in Scroller coordinates and is mapped to content coordinates before
            // the scale changes.
            if (Anchor is Point AnchorValue)
                AnchorContent = Scroller.TranslatePoint(AnchorValue, Surface);

            // _scale is Display divided by the DPI scale. At 100% on a 1.5 monitor, _scale is
            // 0.667, so one image pixel covers one device pixel.
            _scale = Display / _viewDpi;
            SurfaceScale.ScaleX = SurfaceScale.ScaleY = _scale;
            // From 200% up, pixels are shown crisp; below that, they are smoothed.
            RenderOptions.SetBitmapScalingMode(BaseImage,
                Display >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);

            // 文字框边框保持一设备像素粗细
            if (_textBox != null) _textBox.BorderThickness = new Thickness(1.0 / _scale);

            if (Anchor is Point AnchorPoint)
            {
                // 滚轮缩放以指针为中心：布局刷新后修正偏移
                Scroller.UpdateLayout();
                Point After = Surface.TranslatePoint(AnchorContent, Scroller);
                Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset + After.X - AnchorPoint.X);
                Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + After.Y - AnchorPoint.Y);
            }

            // Shown as a rounded percentage, so 1.15 reads 115%.
            TxtZoom.Text = $"{Math.Round(Display * 100)}%";
            OverlayLayer.InvalidateVisual(); // 选择框粗细随 _scale 变化
            UpdateCropChip();
        }

        private void ZoomFit()
        {
            // A 50-unit margin is kept around the image. Until Scroller has a size, the method
            // returns and leaves the zoom unchanged.
            double Margin = 50;
            double Vw = Scroller.ActualWidth - Margin;
            double Vh = Scroller.ActualHeight - Margin;
            if (Vw <= 0 || Vh <= 0) return;
            // 按输出区域适应视区
            double Fit = Math.Min(Vw / _crop.Width, Vh / _crop.Height) * _viewDpi;
            SetZoom(Math.Min(1, Fit)); // 小图不拉大
            // The flag is set after SetZoom, so Restore and ApplyCrop also turn auto-fit back on.
            _autoFit = true;
        }

        private void ZoomStep(bool In, Point? Anchor = null)
        {
            double Current = DisplayZoom;
            // Each step is 15%. From 90%, zooming in would reach 103.5%, which crosses 100%, so it
            // stops at 100% and the next step gives 115%.
            double Next = In ? Current * 1.15 : Current / 1.15;
            // 跨过 100% 时停在 100%
            if ((Current < 1 && Next > 1) || (Current > 1 && Next < 1)) Next = 1;
            // Any manual step turns auto-fit off.
            _autoFit = false;
            SetZoom(Next, Anchor);
        }

        private void Scroller_PreviewMouseWheel(object Sender, MouseWheelEventArgs E)
        {
            // Without Ctrl the wheel is left to Scroller for scrolling.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return; // 滚动平移看其余区域
            E.Handled = true;
            // Wheel up zooms in, anchored at the pointer.
            ZoomStep(E.Delta > 0, E.GetPosition(Scroller));
        }

        private void Scroller_SizeChanged(object Sender, SizeChangedEventArgs E)
        {
            // Resizing refits only while auto-fit is on.
            if (_autoFit) ZoomFit();
        }

        private void Scroller_ScrollChanged(object Sender, ScrollChangedEventArgs E)
        {
            // Keeps the crop chip attached to the selection while scrolling.
            UpdateCropChip();
        }

        private void ZoomIn_Click(object Sender, RoutedEventArgs E) => ZoomStep(true);
        private void ZoomOut_Click(object Sender, RoutedEventArgs E) => ZoomStep(false);
        private void ZoomFit_Click(object Sender, RoutedEventArgs E) => ZoomFit();

        private void ZoomActual_Click(object Sender, RoutedEventArgs E)
        {
            // Actual size means 100% on screen, and auto-fit is turned off.
            _autoFit = false;
            SetZoom(1);
        }

        #endregion

        #region 键盘

        private void OnPreviewKeyDown(object Sender, KeyEventArgs E)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey.
            Key K = (E.Key == Key.System) ? E.SystemKey : E.Key;
            bool Ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool Shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Keys are marked handled only when HandleKey used them, so others reach the focused
            // control.
            if (HandleKey(K, Ctrl, Shift)) E.Handled = true;
        }

        /// <summary>Escape：文字提交 → 放弃在建图元 → 取消裁剪选区 → 取消选中</summary>
        private bool HandleKey(Key Key, bool Ctrl, bool Shift)
        {
            // With the text box focused, only Esc and Ctrl+Enter act, and both commit; every other
            // key goes to the box.
            if (_textBox != null && _textBox.IsKeyboardFocusWithin)
            {
                if (Key == Key.Escape || (Key == Key.Return && Ctrl)) { CommitText(); return true; }
                return false; // 文本框内的撤销/删除交还给文本框
            }

            if (Ctrl)              // Ctrl 组合键：撤销/重做、复制、保存、缩放
            {
                switch (Key)
                {
                    // Ctrl+Shift+Z redoes, like Ctrl+Y.
                    case Key.Z: if (Shift) Redo(); else Undo(); break;
                    case Key.Y: Redo(); break;
                    case Key.C: Copy(); break;
                    // Ctrl+S finishes through Done, and Ctrl+Shift+S saves a copy.
                    case Key.S: if (Shift) SaveAs(); else Done(); break;
                    case Key.D0: case Key.NumPad0: ZoomFit(); break;
                    // Ctrl+1 shows 100% and turns auto-fit off, like the actual-size button.
                    case Key.D1: case Key.NumPad1: _autoFit = false; SetZoom(1); break;
                    case Key.Add: case Key.OemPlus: ZoomStep(true); break;
                    case Key.Subtract: case Key.OemMinus: ZoomStep(false); break;
                    // Unlisted Ctrl combinations are left unhandled.
                    default: return false;
                }
                return true;
            }

            switch (Key)
            {
                case Key.Back:
                case Key.Delete:
                    // Backspace and Delete both remove the selected object.
                    DeleteSelected(); break;

                case Key.Escape:
                    // Each Esc cancels one level: a running drag first, then a crop selection,
                    // then the selection.
                    if (_dragging) CancelDrag();
                    else if (_cropRect != null) CancelCropSelection();
                    else SetSelected(null);
                    break;

                case Key.Return:
                    // Enter applies a pending crop. Without one, the key is still marked handled.
                    if (_cropRect != null) ApplyCrop();
                    break;

                case Key.Left: case Key.Up: case Key.Right: case Key.Down:
                    // Shift moves 10 pixels instead of 1.
                    Nudge(Key, Shift ? 10 : 1);  // 微调属于改动
                    break;

                // 工具快捷键 V R E A L P H T M N C
                case Key.V: SelectTool(EditorTool.Select); break;
                case Key.R: SelectTool(EditorTool.Rectangle); break;
                case Key.E: SelectTool(EditorTool.Ellipse); break;
                case Key.A: SelectTool(EditorTool.Arrow); break;
                case Key.L: SelectTool(EditorTool.Line); break;
                case Key.P: SelectTool(EditorTool.Pen); break;
                case Key.H: SelectTool(EditorTool.Highlighter); break;
                case Key.T: SelectTool(EditorTool.Text); break;
                case Key.M: SelectTool(EditorTool.Mosaic); break;
                case Key.N: SelectTool(EditorTool.Marker); break;
                // Plain C picks Crop; Ctrl+C was already handled above as copy.
                case Key.C: SelectTool(EditorTool.Crop); break;

                default: return false;
            }
            return true;
        }

        private void Nudge(Key Key, double Step)
        {
            // Ignored with no selection or during a drag. Each press is its own undo step.
            if (_selected == null || _dragging) return;
            Vector V = Key == Key.Left ? new Vector(-Step, 0)
                     : Key == Key.Right ? new Vector(Step, 0)
                     : Key == Key.Up ? new Vector(0, -Step)
                     : new Vector(0, Step);
            BeginChange();
            _selected.Move(V);
            Redraw();
        }

        #endregion

        #region 输出

        private bool BlockIfTrialExpired()
        {
            if (!App.IsTrialExpired) return false;
            // When the trial has expired, a modal notice is shown and true tells the caller to
            // stop.
            new UnregisteredWindow { Owner = this }.ShowDialog();
            return true;
        }

        private void Copy()
        {
            // The check runs before rendering, so nothing is composed when blocked.
            if (BlockIfTrialExpired()) return;
            try
            {
                // Render and clipboard errors are reported the same way.
                EditorImageIO.CopyToClipboard(Render());
                ShowToast(Tr.Get("EditorCopied"));
            }
            catch (Exception E)
            {
                ErrorHelper.ShowError(this, E, Tr.Get("CopyFailed"));
            }
        }

        private bool SaveAs()
        {
            if (BlockIfTrialExpired()) return false;
            BitmapSource Img;
            // Rendering comes before the path prompt, so a failed render never asks for a file.
            try { Img = Render(); }
            catch (Exception E)
            {
                ErrorHelper.ShowError(this, E, Tr.Get("EditorSaveFailed"));
                return false;
            }
            string Path = EditorImageIO.AskSavePath(this, _name);
            // A null path means the dialog was cancelled.
            if (Path == null) return false;
            try
            {
                EditorImageIO.Save(Img, Path);
            }
            catch (Exception E)
            {
                ErrorHelper.ShowError(this, E, Tr.Get("EditorSaveFailed"));
                return false;
            }
            ShowToast(Tr.Get("EditorSaved"));
            // 另存为后编辑器继续打开；已保存状态不变
            return true;
        }

        private void Copy_Click(object Sender, RoutedEventArgs E) => Copy();
        private void SaveAs_Click(object Sender, RoutedEventArgs E) => SaveAs();

        private void Done()
        {
            // Open text is committed first so IsDirty includes it.
            CommitText();
            if (IsDirty) // 无未保存修改 → 直接关闭
            {
                try { Result = Render(); }
                catch (Exception E)
                {
                    ErrorHelper.ShowError(this, E, Tr.Get("EditorSaveFailed"));
                    return;
                }
            }
            // This flag lets OnClosing skip the prompt. When rendering fails, the method returned
            // above and the window stays open.
            _closeConfirmed = true;
            Close();
        }

        private void Done_Click(object Sender, RoutedEventArgs E) => Done();

        /// <summary>关闭时有未保存修改则询问；Done 主动关闭时经 _closeConfirmed 跳过</summary>
        private void OnClosing(object Sender, CancelEventArgs E)
        {
            // Closing from the title bar also commits open text, so its edit counts toward
            // IsDirty.
            CommitText();
            if (_closeConfirmed || !IsDirty) return;

            var Ask = new MessageWindow(Tr.Get("EditorUnsavedMessage"), Tr.Get("EditorUnsavedTitle"),
                                        Tr.Get("EditorKeep"), Tr.Get("Discard"), "info") { Owner = this };
            Ask.ShowDialog();
            switch (Ask.WindowResultButton)
            {
                case MessageWindow.ResultButton.Button1:   // 保存并关闭
                    // A render failure cancels the close, leaving the edits in place.
                    try { Result = Render(); }
                    catch (Exception Ex)
                    {
                        ErrorHelper.ShowError(this, Ex, Tr.Get("EditorSaveFailed"));
                        E.Cancel = true;
                    }
                    break;
                case MessageWindow.ResultButton.Button2:   // 不保存
                    break;
                default:                                   // 其他 → 继续编辑
                    E.Cancel = true;
                    break;
            }
        }

        private void ShowToast(string Text)
        {
            TxtToast.Text = Text;
            // The toast fades in over 150 ms, holds until 1400 ms and fades out by 1700 ms.
            // Starting a new animation replaces any that is running.
            var A = new DoubleAnimationUsingKeyFrames();
            A.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            A.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1400))));
            A.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1700))));
            Toast.BeginAnimation(OpacityProperty, A);
        }

        #endregion
    }
}
