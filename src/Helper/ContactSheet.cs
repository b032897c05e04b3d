/*
 * Renders a video contact sheet: a grid of thumbnail images under an optional metadata header,
 * painted into one frozen bitmap in one of five visual templates. Render derives the grid geometry
 * from the settings and the first thumbnail's aspect ratio. It asks BuildHeader for a header
 * height plus a deferred drawing delegate, then paints the background, the header, the film strips
 * and each cell into a single DrawingVisual. DrawThumb styles each cell per template and passes
 * the fitted image rectangle to the caller's watermark callback. CreatePreviews runs the same
 * Render path on painted sample frames and sample metadata to fill each template item's Preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tao.ViewModels;

namespace Tao.Helper
{
    public static class ContactSheet
    {
        /// <summary>
        /// Templates that draw a per-thumbnail timestamp. The Classic layout has none.
        /// </summary>
        public static bool ShowsTimecode(ContactSheetTemplate template) =>
            template != ContactSheetTemplate.Classic;

        /// <summary>
        /// Shown for any missing metadata value, and also removed by Join, so a missing field drops
        /// out of a joined run instead of printing as a placeholder.
        /// </summary>
        private const string NotAvailable = "N/A";

        private static readonly FontFamily FieldFont = SystemFonts.MessageFontFamily;

        /// <summary>
        /// A comma-separated WPF family list is a fallback chain: Consolas is tried first, then the
        /// system message font.
        /// </summary>
        private static readonly FontFamily Monospace = new FontFamily("Consolas, " + SystemFonts.MessageFontFamily.Source);

        /// <summary>
        /// The available sheet templates. CreatePreviews renders a Preview for each one that has none.
        /// </summary>
        public static readonly ContactSheetTemplateItem[] Templates = new[]
        {
            new ContactSheetTemplateItem
            {
                // Id holds the enum value as an int, and CreatePreviews casts it back to pick the
                // template, so each Id must be a valid ContactSheetTemplate value.
                Id = (int)ContactSheetTemplate.Classic,
                Name = Tr.Get("sTemplateClassic"),
                Description = Tr.Get("sTemplateClassicInfo"),
            },
            new ContactSheetTemplateItem
            {
                Id = (int)ContactSheetTemplate.Cinema,
                Name = Tr.Get("sTemplateCinema"),
                Description = Tr.Get("sTemplateCinemaInfo"),
            },
            new ContactSheetTemplateItem
            {
                Id = (int)ContactSheetTemplate.Dark,
                Name = Tr.Get("sTemplateDark"),
                Description = Tr.Get("sTemplateDarkInfo"),
            },
            new ContactSheetTemplateItem
            {
                Id = (int)ContactSheetTemplate.Filmstrip,
                Name = Tr.Get("sTemplateFilmstrip"),
                Description = Tr.Get("sTemplateFilmstripInfo"),
            },
            new ContactSheetTemplateItem
            {
                Id = (int)ContactSheetTemplate.Captioned,
                Name = Tr.Get("sTemplateCaptioned"),
                Description = Tr.Get("sTemplateCaptionedInfo"),
            },
        };

        /// <summary>
        /// Render clamps these values rather than rejecting them: Columns is raised to at least 1,
        /// Spacing to at least 0 and Width to at least 10. A null or blank Title draws no title,
        /// and Header false skips the header band entirely.
        /// </summary>
        public class Settings
        {
            public ContactSheetTemplate Template;
            /// <summary>
            /// Output bitmap width in pixels; Render draws at 96 DPI, so one layout unit equals one
            /// pixel.
            /// </summary>
            public int Width = 800;
            public int Columns = 3;
            public int Spacing = 5;
            public bool Header = true;
            public string Title;
        }

        /// <summary>Header height in device pixels plus the deferred drawing action.</summary>
        private class HeaderLayout
        {
            /// <summary>
            /// Render reserves this much space above the grid before any thumbnail row is placed.
            /// </summary>
            public double Height;
            /// <summary>
            /// Runs after the background is painted, so the header always lands on top of the page
            /// fill.
            /// </summary>
            public Action<DrawingContext> Draw;
        }

        /// <summary>
        /// Example with Width 540, Columns 3, Spacing 8 and 320x180 thumbs: scale is 0.6,
        /// thumbWidth is floor(508 / 3) = 169 and thumbHeight is round(169 * 180 / 320) = 95. The
        /// Filmstrip strip is then max(6, round(11.4)) = 11, giving rowHeight 95 + 22 = 117.
        /// </summary>
        public static BitmapSource Render(IList<ThumbView> thumbs, FileItemView video, Settings s,
            Action<DrawingContext, ThumbView, Rect> drawWatermark)
        {
            // First throws on an empty list, so callers must pass at least one thumb. Every cell
            // is sized from this image's aspect ratio, and other shapes are letterboxed by
            // DrawImage.
            BitmapSource first = thumbs.First().Image;
            int columns = Math.Max(1, s.Columns);
            double spacing = Math.Max(0, s.Spacing);
            double width = Math.Max(10, s.Width);
            // Text sizes and strokes scale relative to a 900-pixel sheet, and never drop below 40%
            // of their base size.
            double scale = Math.Max(0.4, width / 900.0);
            // Column count plus one spacing gaps are subtracted, because spacing sits on both
            // outer edges as well as between the cells.
            double thumbWidth = Math.Max(1, Math.Floor((width - spacing * (columns + 1)) / columns));
            double thumbHeight = Math.Max(1, Math.Round(thumbWidth * first.PixelHeight / first.PixelWidth));
            // A strip is drawn both above and below each row, which is why rowHeight counts it
            // twice.
            double stripHeight = s.Template == ContactSheetTemplate.Filmstrip
                ? Math.Max(6, Math.Round(thumbHeight * 0.12)) : 0;
            // Only Captioned reserves a band under each image. Example: scale 0.6 gives max(16,
            // 16.8) = 16.8, which rounds to 17.
            double captionHeight = s.Template == ContactSheetTemplate.Captioned ? Math.Round(Math.Max(16, 28 * scale)) : 0;
            double rowHeight = thumbHeight + captionHeight + stripHeight * 2;

            HeaderLayout header = s.Header ? BuildHeader(video, s, width, spacing, scale) : null;
            double headerHeight = header?.Height ?? 0;
            // Rounds up so a partial last row still gets space; 7 thumbs in 3 columns need 3 rows.
            int rows = (int)Math.Ceiling(thumbs.Count / (double)columns);
            // Cinema shadow plates reach up to 3 * scale past each cell, so the last row needs
            // this extra room at the bottom.
            double shadowPad = s.Template == ContactSheetTemplate.Cinema ? Math.Ceiling(3 * scale) : 0;
            // There are rows + 1 spacing gaps, one above each row and one below the last row.
            int height = (int)Math.Ceiling(headerHeight + spacing * (rows + 1) + rowHeight * rows + shadowPad);

            DrawingVisual visual = new DrawingVisual();
            // Thumbnails are drawn smaller than their source, so high-quality scaling is requested
            // for that downsampling.
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (DrawingContext dc = visual.RenderOpen())
            {
                // The background is painted first because every later draw call paints over what
                // came before.
                DrawBackground(dc, s.Template, new Rect(0, 0, width, height));
                // The header is null when Settings.Header is false, and then nothing is drawn.
                header?.Draw(dc);
                for (int i = 0; i < thumbs.Count; i++)
                {
                    int col = i % columns;
                    int row = i / columns;
                    double y = headerHeight + spacing * (row + 1) + rowHeight * row;
                    // The band is drawn once per row, at the first column, across the full sheet
                    // width. It is drawn before the cells so the images cover its middle and only
                    // the hole rows stay visible.
                    if (s.Template == ContactSheetTemplate.Filmstrip && col == 0)
                        DrawFilmStrip(dc, new Rect(0, y, width, rowHeight), stripHeight);
                    // The cell starts below the top strip. It covers only the image area, and
                    // DrawThumb adds the caption band itself for Captioned.
                    Rect cell = new Rect(spacing * (col + 1) + thumbWidth * col, y + stripHeight, thumbWidth, thumbHeight);
                    // The cell number is 1-based; only Captioned prints it.
                    DrawThumb(dc, s.Template, thumbs[i], i + 1, cell, captionHeight, scale, drawWatermark);
                }
            }
            // The width is truncated to an int, and the height is floored at 1 so the bitmap is
            // never zero-sized.
            RenderTargetBitmap bmp = new RenderTargetBitmap((int)width, Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap immutable, which lets it be used from threads other than
            // the one that rendered it.
            bmp.Freeze();
            return bmp;
        }

        // ------------------------------------------------------------------ background plates

        private static void DrawBackground(DrawingContext dc, ContactSheetTemplate template, Rect bounds)
        {
            // Classic and Captioned both fall through to the plain white page.
            switch (template)
            {
                case ContactSheetTemplate.Cinema:
                    dc.DrawRectangle(Brush(ContactSheetTemplatePalette.CinemaGradientTop, ContactSheetTemplatePalette.CinemaGradientBottom), null, bounds);
                    break;
                case ContactSheetTemplate.Dark:
                    dc.DrawRectangle(Brush(ContactSheetTemplatePalette.DarkBackground), null, bounds);
                    break;
                case ContactSheetTemplate.Filmstrip:
                    dc.DrawRectangle(Brush(ContactSheetTemplatePalette.FilmStripGradientEdge), null, bounds);
                    break;
                default:
                    dc.DrawRectangle(Brushes.White, null, bounds);
                    break;
            }
        }

        /// <summary>Sprocket-hole film strip drawn behind one row of the Filmstrip sheet.</summary>
        private static void DrawFilmStrip(DrawingContext dc, Rect area, double strip)
        {
            // The band fills the whole row, and the cells drawn later hide everything except the
            // strips at the top and bottom.
            dc.DrawRectangle(Brush(ContactSheetTemplatePalette.FilmStripBand), null, area);
            // Example with a strip of 11: hole 5.06, pitch 7.34, step 16.88 and radius 1.42. On a
            // 540-wide row that gives floor(540 / 16.88) = 32 holes, with left = (540 - 31 * 16.88
            // - 7.34) / 2 ≈ 4.77.
            double hole = Math.Max(3, strip * 0.46);
            double pitch = hole * 1.45;
            double step = pitch * 2.3;
            double radius = hole * 0.28;
            SolidColorBrush holeBrush = Brush(ContactSheetTemplatePalette.FilmStripHole);
            int count = (int)Math.Floor(area.Width / step);
            // Splits the leftover width equally on both sides, so the run of holes is centred in
            // the row.
            double left = (area.Width - (count - 1) * step - pitch) / 2;
            // There are two rows of holes, each centred vertically in its own strip: one in the
            // top strip and one in the bottom strip.
            foreach (double top in new[] { area.Top + (strip - hole) / 2, area.Bottom - (strip + hole) / 2 })
            {
                for (int i = 0; i < count; i++)
                    dc.DrawRoundedRectangle(holeBrush, null, new Rect(area.Left + left + i * step, top, pitch, hole), radius, radius);
            }
        }

        // ------------------------------------------------------------------ per-template cell

        /// <summary>
        /// Draws one thumbnail cell and hands the rectangle that actually holds the image
        /// to the watermark callback, so a watermark can be centred on the image rather than on the whole cell.
        /// </summary>
        private static void DrawThumb(DrawingContext dc, ContactSheetTemplate template, ThumbView thumb, int number,
            Rect area, double caption, double scale, Action<DrawingContext, ThumbView, Rect> drawWatermark)
        {
            // Receives whatever rectangle DrawImage actually filled, which the watermark callback
            // gets at the end.
            Rect image;
            switch (template)
            {
                case ContactSheetTemplate.Cinema:
                    // Three offset shadow plates put the cell above the page, like a photo on a table.
                    for (int i = 3; i >= 1; i--)
                    {
                        // Rect is a struct, so this copies the cell, and Offset moves only the
                        // shadow plate.
                        Rect shadow = area;
                        shadow.Offset(i * scale, i * scale);
                        // Loops from the farthest offset to the nearest, so nearer plates paint
                        // over farther ones and the cell itself covers all of them.
                        dc.DrawRectangle(Brush(i == 1 ? ContactSheetTemplatePalette.CinemaShadowDeep
                            : i == 2 ? ContactSheetTemplatePalette.CinemaShadowMid : ContactSheetTemplatePalette.CinemaShadowNear), null, shadow);
                    }
                    // The black fill shows around the image wherever its aspect ratio differs from
                    // the cell.
                    dc.DrawRectangle(Brushes.Black, null, area);
                    image = DrawImage(dc, thumb.Image, area);
                    // Pixel snaps the rectangle so the 1-pixel stroke renders crisp instead of
                    // blurred across two pixels.
                    dc.DrawRectangle(null, new Pen(Brush(ContactSheetTemplatePalette.CinemaStroke), 1), Pixel(area));
                    FormattedText timecode = Field(thumb.Position, Math.Max(9, 14 * scale), Brushes.White, FontWeights.Bold, FieldFont);
                    double pad = Math.Max(3, 7 * scale);
                    // The timecode is placed inside the bottom-right corner, inset by pad, and
                    // drawn outlined so it stays readable over any image.
                    DrawText(dc, timecode, new Point(area.Right - timecode.Width - pad, area.Bottom - timecode.Height - pad * 0.7), Math.Max(2, 3 * scale));
                    break;

                case ContactSheetTemplate.Dark:
                    // Rounded clip gives the image soft corners.
                    double corner = Math.Max(3, 8 * scale);
                    // Every draw call until the matching Pop at the end of this case is clipped.
                    // The caption is drawn after the Pop, so the caption is not clipped.
                    dc.PushClip(new RectangleGeometry(area, corner, corner));
                    dc.DrawRectangle(Brushes.Black, null, area);
                    image = DrawImage(dc, thumb.Image, area);
                    dc.Pop();
                    DrawCaption(dc, thumb.Position, area, scale, Brush(ContactSheetTemplatePalette.DarkCaptionBar), Brushes.White, FieldFont);
                    break;

                case ContactSheetTemplate.Filmstrip:
                    dc.DrawRectangle(Brushes.Black, null, area);
                    image = DrawImage(dc, thumb.Image, area);
                    DrawCaption(dc, thumb.Position, area, scale, Brush(ContactSheetTemplatePalette.FilmStripPillFill), Brush(ContactSheetTemplatePalette.FilmStripPillText), Monospace);
                    break;

                case ContactSheetTemplate.Captioned:
                    // Each cell is a bordered card with room for the caption below the image.
                    Rect card = new Rect(area.X, area.Y, area.Width, area.Height + caption);
                    dc.DrawRectangle(Brushes.White, new Pen(Brush(ContactSheetTemplatePalette.CaptionedCardBorder), 1), Pixel(card));
                    dc.DrawRectangle(Brush(ContactSheetTemplatePalette.CaptionedImagePlate), null, area);
                    image = DrawImage(dc, thumb.Image, area);
                    // "#12" on the left, the timecode on the right.
                    double fontSize = Math.Max(9, 13 * scale);
                    double side = Math.Max(4, 9 * scale);
                    FormattedText index = Field("#" + number, fontSize, Brush(ContactSheetTemplatePalette.CaptionedIndexText), FontWeights.SemiBold, FieldFont);
                    FormattedText time = Field(thumb.Position, fontSize, Brush(ContactSheetTemplatePalette.CaptionedTimecodeText), FontWeights.Normal, FieldFont);
                    // Both labels share this y, which centres them vertically in the caption band
                    // using the index text's height.
                    double y = area.Bottom + (caption - index.Height) / 2;
                    dc.DrawText(index, new Point(area.X + side, y));
                    dc.DrawText(time, new Point(area.Right - time.Width - side, y));
                    break;

                default:
                    image = DrawImage(dc, thumb.Image, area);
                    break;
            }
            // A null callback skips watermarking. The callback gets the image rectangle, not the
            // whole cell.
            drawWatermark?.Invoke(dc, thumb, image);
        }

        /// <summary>Rounded pill pinned to the lower-right corner of the thumb, on top of the image.</summary>
        private static void DrawCaption(DrawingContext dc, string caption, Rect area, double scale, Brush fill, Brush fg, FontFamily font)
        {
            // At scale 0.6 the padding is 4.2 horizontal and 1.5 vertical, with a 4.8 margin. A
            // corner radius of h / 2 makes the ends fully round.
            FormattedText text = Field(caption, Math.Max(8, 12 * scale), fg, FontWeights.SemiBold, font);
            double px = Math.Max(3, 7 * scale), py = Math.Max(1, 2.5 * scale), m = Math.Max(3, 8 * scale);
            double w = text.Width + px * 2, h = text.Height + py * 2;
            Rect pill = new Rect(area.Right - m - w, area.Bottom - m - h, w, h);
            dc.DrawRoundedRectangle(fill, null, pill, h / 2, h / 2);
            dc.DrawText(text, new Point(pill.X + px, pill.Y + py));
        }

        private static void DrawText(DrawingContext dc, FormattedText text, Point origin, double stroke)
        {
            // Converting the text to geometry allows it to be stroked. The outline is drawn first
            // and the white fill on top, so the fill covers the stroke's inner half and leaves a
            // halo around the letters.
            Geometry outline = text.BuildGeometry(origin);
            dc.DrawGeometry(null, new Pen(Brush(ContactSheetTemplatePalette.Outline), stroke) { LineJoin = PenLineJoin.Round }, outline);
            dc.DrawGeometry(Brushes.White, null, outline);
        }

        // ------------------------------------------------------------------ image and header

        private static Rect DrawImage(DrawingContext dc, BitmapSource image, Rect area)
        {
            // Uses the smaller ratio so the whole image fits. A 320x180 frame in a 169x95 cell
            // scales by about 0.528, giving roughly 168.9x95, centred with a small side margin.
            double scale = Math.Min(area.Width / image.PixelWidth, area.Height / image.PixelHeight);
            double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
            Rect r = new Rect(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            dc.DrawImage(image, r);
            return r;
        }

        /// <summary>
        /// The half-pixel offset puts a 1-pixel pen on pixel centres, and shrinking the size by 1
        /// keeps the stroke inside the original bounds. Example: (8.3, 10.7, 169, 95) becomes (8.5,
        /// 10.5, 168, 94).
        /// </summary>
        private static Rect Pixel(Rect r) => new Rect(Math.Floor(r.X) + 0.5, Math.Floor(r.Y) + 0.5,
            Math.Max(0, Math.Round(r.Width) - 1), Math.Max(0, Math.Round(r.Height) - 1));

        /// <summary>
        /// Lays out the header band above the thumbnails for the given template.
        /// </summary>
        private static HeaderLayout BuildHeader(FileItemView video, Settings s, double width, double spacing, double scale)
        {
            // A null video is tolerated: every field then falls back to an empty string or
            // NotAvailable.
            string name = video?.Name ?? string.Empty;
            string timecode = video != null && video.Duration.HasTimeSpan
                ? video.Duration.TimeSpan.ToString(@"hh\:mm\:ss") : NotAvailable;
            long bytes = video?.MediaStreamSize ?? 0;
            string size = bytes > 0 ? FileHelper.ToFileSize(bytes) : NotAvailable;
            string dimension = video != null && video.Width > 0
                ? $"{video.Width} x {video.Height}" : NotAvailable;
            // Join drops blank codecs, so this can be an empty string, which the callers test with
            // codec.Length.
            string codec = Join(" / ", video?.VideoCodec, video?.AudioCodec);
            // Invariant culture always uses a dot as the decimal separator, and "0.##" keeps up to
            // two decimals: 29.97 prints as "29.97 fps" and 30 as "30 fps". An unknown rate stays
            // null.
            string frameRate = video != null && video.VideoFrameRate > 0 ? video.VideoFrameRate.ToString("0.##", CultureInfo.InvariantCulture) + " fps" : null;
            string title = s.Title?.Trim();

            // Example: at scale 0.6, round(8.4) = 8, and the margin is never smaller than the grid
            // spacing.
            double margin = Math.Max(spacing, Math.Round(14 * scale));
            switch (s.Template)
            {
                case ContactSheetTemplate.Cinema:
                    List<string> rows = new List<string>();
                    rows.Add(Tr.Get("sGridHeaderFileNameCaption") + name);
                    // "N0" with invariant culture groups the digits, so 734003200 prints as
                    // "734,003,200".
                    rows.Add(Tr.Get("sGridHeaderFIleSizeCaption") + (bytes > 0 ?
                        $"{size} ({Tr.Format("WithBytesUnit", bytes.ToString("N0", CultureInfo.InvariantCulture))})" : NotAvailable));
                    rows.Add(Tr.Get("sGridHeaderDimensionCaption") + dimension + (frameRate != null ? " - " + frameRate : string.Empty));
                    rows.Add(Tr.Get("sGridHeaderTimeCaption") + timecode);
                    // The codec row is added only when at least one codec is known.
                    if (codec.Length > 0) rows.Add(Tr.Get("sGridHeaderCodecsCaption") + codec);

                    FormattedText titleText = string.IsNullOrEmpty(title) ? null
                        : Field(title, Math.Max(18, 46 * scale), Brushes.White, FontWeights.Bold, FieldFont);
                    // When a title exists, the row width shrinks by the title width plus a margin,
                    // so long rows are cut off with an ellipsis before they reach the title on the
                    // right.
                    CardRows card = BuildCardRows(rows, Math.Max(9, 13.5 * scale),
                        Brush(ContactSheetTemplatePalette.CinemaInfoText), width - margin * 2 - (titleText != null ? titleText.Width + margin : 0));
                    // The card gets 0.8 margin above and 0.2 margin below, around whichever is
                    // taller, the rows or the title.
                    double cardHeight = margin * 0.8 + Math.Max(card.Height, titleText?.Height ?? 0) + margin * 0.2;
                    return new HeaderLayout
                    {
                        Height = cardHeight,
                        Draw = dc =>
                        {
                            card.Draw(dc, new Point(margin, margin * 0.8));
                            if (titleText != null)
                            {
                                Point at = new Point(width - margin - titleText.Width, margin * 0.5);
                                // A hard shadow offset down and to the right, then the white title on top.
                                titleText.SetForegroundBrush(Brush(ContactSheetTemplatePalette.CinemaTitleShadow));
                                dc.DrawText(titleText, new Point(at.X + 2 * scale, at.Y + 2 * scale));
                                titleText.SetForegroundBrush(Brushes.White);
                                dc.DrawText(titleText, at);
                            }
                        },
                    };

                // Unlike the other templates, Classic uses fixed pixel sizes and a fixed 120
                // height that ignore scale. Its text is built only when Draw runs.
                case ContactSheetTemplate.Classic:
                    return new HeaderLayout
                    {
                        Height = 120,
                        Draw = dc =>
                        {
                            FormattedText fileName = Field(name, 30, Brushes.Black, FontWeights.Normal, FieldFont);
                            fileName.MaxTextWidth = Math.Max(1, width - spacing * 2);
                            fileName.MaxLineCount = 1;
                            fileName.Trimming = TextTrimming.CharacterEllipsis;
                            dc.DrawText(fileName, new Point(spacing, spacing));
                            // With a null video or codec, the value simply concatenates as empty
                            // text after its label.
                            string line = Tr.Get("sGridHeaderAudioCaption") + video?.AudioCodec + " | "
                                + Tr.Get("sGridHeaderVideoCaption") + video?.VideoCodec + " | "
                                + Tr.Get("sGridHeaderTimeCaption") + timecode;
                            dc.DrawText(Field(line, 20, Brushes.Gray, FontWeights.Normal, FieldFont), new Point(spacing, spacing + 50));
                            // Rotation and Dimension are printed as they are, while size may show
                            // NotAvailable.
                            line = string.Format("{0}{1} | {2}{3} | {4}{5}",
                                Tr.Get("sGridHeaderRotationCaption"), video?.VideoRotation,
                                Tr.Get("sGridHeaderSizeCaption"), size,
                                Tr.Get("sGridHeaderResolutionCaption"), video?.Dimension);
                            dc.DrawText(Field(line, 20, Brushes.Gray, FontWeights.Normal, FieldFont), new Point(spacing, spacing + 80));
                        },
                    };

                default: // Dark, Filmstrip, Captioned
                    bool strip = s.Template == ContactSheetTemplate.Filmstrip;
                    bool captioned = s.Template == ContactSheetTemplate.Captioned;
                    FontFamily font = strip ? Monospace : FieldFont;
                    Brush nameBrush = strip ? Brush(ContactSheetTemplatePalette.FilmStripPillText)
                        : captioned ? Brush(ContactSheetTemplatePalette.CaptionedTitleText) : Brushes.White;
                    Brush runBrush = strip ? Brush(ContactSheetTemplatePalette.FilmStripSizeText)
                        : captioned ? Brush(ContactSheetTemplatePalette.CaptionedInfoText) : Brush(ContactSheetTemplatePalette.DarkHeaderMeta);
                    Brush titleBrush = strip ? Brush(ContactSheetTemplatePalette.FilmStripPillText)
                        : captioned ? Brush(ContactSheetTemplatePalette.DarkHeaderMeta) : Brush(ContactSheetTemplatePalette.DarkTitleText);
                    // The Filmstrip labels are always prefixed, so a missing value still appears,
                    // for example as "RES N/A", because Join filters only exact NotAvailable
                    // parts. The plain run instead drops missing values entirely.
                    string run = strip
                        ? Join(" ", "RES " + dimension, "DUR " + timecode, "SIZE " + size,
                            frameRate != null ? "FPS " + frameRate.Replace(" fps", string.Empty) : null,
                            codec.Length > 0 ? "CODEC " + codec : null)
                        : Join("   ", dimension, timecode, size, frameRate, codec);

                    FormattedText titleLine = string.IsNullOrEmpty(title) ? null
                        : Field(strip ? title.ToUpperInvariant() : title, Math.Max(10, 15 * scale), titleBrush, FontWeights.Bold, font);

                    FormattedText nameText = Field(name, Math.Max(11, (strip ? 18 : 21) * scale), nameBrush, FontWeights.SemiBold, font);
                    // The name is cut off before it reaches a title that is drawn at the right of
                    // the same line.
                    nameText.MaxTextWidth = Math.Max(1, width - margin * 2 - (titleLine != null ? titleLine.Width + margin : 0));
                    nameText.MaxLineCount = 1;
                    nameText.Trimming = TextTrimming.CharacterEllipsis;

                    FormattedText runText = Field(run, Math.Max(9, 13 * scale), runBrush, FontWeights.Normal, font);
                    runText.MaxTextWidth = Math.Max(1, width - margin * 2);
                    // The metadata run may wrap onto a second line before it is cut off. These
                    // limits are set before Height is read below, so the measured height already
                    // includes the wrapping.
                    runText.MaxLineCount = 2;
                    runText.Trimming = TextTrimming.CharacterEllipsis;

                    double dividerGap = Math.Round(5 * scale);
                    // Captioned gets a taller bottom pad, because its divider line is drawn inside
                    // it.
                    double dividerPad = captioned ? margin * 0.9 : margin * 0.4;
                    double height = margin + nameText.Height + dividerGap + runText.Height + dividerPad;
                    return new HeaderLayout
                    {
                        Height = height,
                        Draw = dc =>
                        {
                            dc.DrawText(nameText, new Point(margin, margin));
                            dc.DrawText(runText, new Point(margin, margin + nameText.Height + dividerGap));
                            if (titleLine != null)
                                dc.DrawText(titleLine, new Point(width - margin - titleLine.Width, margin + (nameText.Height - titleLine.Height) / 2));
                            if (captioned)
                            {
                                // Centres the divider in the bottom pad and adds 0.5 so the
                                // 1-pixel line lands on a pixel centre.
                                double y = Math.Floor(height - dividerPad / 2) + 0.5;
                                dc.DrawLine(new Pen(Brush(ContactSheetTemplatePalette.CaptionedCardBorder), 1), new Point(margin, y), new Point(width - margin, y));
                            }
                        },
                    };
            }
        }

        /// <summary>What a framed header's metadata rows measure, and how to draw them.</summary>
        private class CardRows
        {
            /// <summary>
            /// Always LineHeight times the line count, and the Cinema header uses it to size
            /// itself.
            /// </summary>
            public double Height;
            public List<FormattedText> Lines;
            public double LineHeight;
            public void Draw(DrawingContext dc, Point origin)
            {
                for (int i = 0; i < Lines.Count; i++)
                    dc.DrawText(Lines[i], new Point(origin.X, origin.Y + LineHeight * i));
            }
        }

        /// <summary>
        /// Each row is limited to one line and cut off at maxWidth. Example: at scale 0.6 the font
        /// size is max(9, 8.1) = 9 and lineHeight is round(12.42) = 12, so five rows measure 60.
        /// </summary>
        private static CardRows BuildCardRows(List<string> rows, double fontSize, Brush brush, double maxWidth)
        {
            List<FormattedText> lines = rows.Select(row =>
            {
                FormattedText text = Field(row, fontSize, brush, FontWeights.Normal, FieldFont);
                text.MaxTextWidth = Math.Max(1, maxWidth);
                text.MaxLineCount = 1;
                text.Trimming = TextTrimming.CharacterEllipsis;
                return text;
            }).ToList();
            double lineHeight = Math.Round(fontSize * 1.38);
            return new CardRows { Lines = lines, LineHeight = lineHeight, Height = lineHeight * lines.Count };
        }

        /// <summary>
        /// Skips null, whitespace and exact NotAvailable parts, so an all-missing input produces an
        /// empty string.
        /// </summary>
        private static string Join(string separator, params string[] parts) =>
            string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part) && part != NotAvailable));

        // ------------------------------------------------------------------ helpers

        private static FormattedText Field(string text, double size, Brush brush, FontWeight weight, FontFamily font) =>
            new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(font, FontStyles.Normal, weight, FontStretches.Normal), size, brush);

        /// <summary>
        /// Parses the colour string on every call. Freezing the brush makes it immutable and
        /// cheaper for WPF to render.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// An angle of 90 degrees runs the gradient vertically, from the top colour to the bottom
        /// colour.
        /// </summary>
        private static LinearGradientBrush Brush(string top, string bottom)
        {
            LinearGradientBrush brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top),
                (Color)ColorConverter.ConvertFromString(bottom), 90);
            brush.Freeze();
            return brush;
        }

        // ------------------------------------------------------------------ previews

        /// <summary>Renders a sample sheet as the preview of every template that has none yet.</summary>
        public static void CreatePreviews()
        {
            // All templates share the same sample frames and the same sample metadata, so their
            // previews differ only in styling.
            List<ThumbView> thumbs = SampleThumbs();
            FileItemView video = new FileItemView
            {
                Name = "Sample Video.mp4",
                Width = 1920,
                Height = 1080,
                VideoCodec = "h264",
                AudioCodec = "aac",
                VideoFrameRate = 30,
                MediaStreamSize = 734003200,
                Duration = new Duration(TimeSpan.FromMinutes(42)),
            };
            foreach (ContactSheetTemplateItem item in Templates)
            {
                // Items that already have a Preview are skipped, so repeated calls only fill in
                // the missing previews.
                if (item.Preview == null)
                {
                    Settings settings = new Settings
                    {
                        Template = (ContactSheetTemplate)item.Id,
                        Width = 540,
                        Columns = 3,
                        Spacing = 8,
                        Header = true,
                        Title = "Sample",
                    };
                    // No watermark callback is passed, so the previews are drawn without a
                    // watermark.
                    item.Preview = Render(thumbs, video, settings, null);
                }
            }
        }

        /// <summary>Six painted landscape frames standing in for real video thumbnails.</summary>
        private static List<ThumbView> SampleThumbs()
        {
            // In each palette, the first two colours are the top and bottom of the sky gradient,
            // and the third fills the hill shape.
            string[][] palettes =
            {
                new[] { "#FF5B8FD6", "#FFBFD9F2", "#FF3E7D4A" },
                new[] { "#FFE07A4F", "#FFF6C98E", "#FF6B4A3A" },
                new[] { "#FF2E3A6B", "#FF7A86B8", "#FF1F2B3F" },
                new[] { "#FF7FB6C9", "#FFE3F1F5", "#FF4F8A6E" },
                new[] { "#FF9B5D9E", "#FFF0B6C8", "#FF4A3357" },
                new[] { "#FF3F7F9F", "#FFA9D3E0", "#FF2F5F3F" },
            };
            List<ThumbView> thumbs = new List<ThumbView>();
            for (int i = 0; i < palettes.Length; i++)
            {
                string[] colors = palettes[i];
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(Brush(colors[0], colors[1]), null, new Rect(0, 0, 320, 180));
                    StreamGeometry hills = new StreamGeometry();
                    using (StreamGeometryContext ctx = hills.Open())
                    {
                        // Each frame shifts the hill start and curve by its index, so no two
                        // sample frames look the same. The figure is closed and filled.
                        ctx.BeginFigure(new Point(0, 130 - i * 4), true, true);
                        ctx.BezierTo(new Point(90, 90 + i * 6), new Point(200, 160), new Point(320, 110 + i * 3), true, false);
                        ctx.LineTo(new Point(320, 180), false, false);
                        ctx.LineTo(new Point(0, 180), false, false);
                    }
                    dc.DrawGeometry(Brush(colors[2]), null, hills);
                    // The sun moves 40 pixels to the right for each frame.
                    dc.DrawEllipse(Brush("#FFFFE9A8"), null, new Point(60 + i * 40, 45), 14, 14);
                }
                RenderTargetBitmap bmp = new RenderTargetBitmap(320, 180, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(visual);
                bmp.Freeze();
                // Positions run from 260 s (00:04:20) for the first frame to 2245 s (00:37:25) for
                // the sixth, all inside the sample's 42-minute duration.
                TimeSpan position = TimeSpan.FromSeconds(260 + i * 397);
                // Position is the display string that DrawThumb prints, and Seconds keeps the same
                // time as a number.
                thumbs.Add(new ThumbView { Image = bmp, Position = position.ToString(@"hh\:mm\:ss"), Seconds = position.TotalSeconds });
            }
            return thumbs;
        }
    }
}
