using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Plugin.Maui.KeyListener;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using RenbeNex.Application.Contracts;
using PelriVan;

namespace PelriVan;

public partial class ManageImages
{
    #region Defines

    public static TaskCompletionSource<bool> ResultCompletionSource { get; set; } = new();
    private SKBitmap? _editBitmap;
    private SKPoint _dragStartLocation;
    private bool _dragging;
    private bool _draggingImage;
    private SKRect _dragStartRect;
    private SKRect _imgArea;
    private bool _clearingMode;
    private string _loadedFilePath = "";
    private SKRect _referenceRect = SKRect.Empty;
    private readonly SKColor _borderColor = SKColors.Red;
    private readonly KeyboardBehavior keyboardBehavior = new();

    #endregion

    #region Startup/Close

    public ManageImages()
    {
        InitializeComponent();
        SetButtons();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs e)
    {
        Global.Safe(GetType().Name, async () =>
        {
            keyboardBehavior.KeyUp -= OnKeyUp;
            Behaviors.Remove(keyboardBehavior);
            Global.ReleaseGoBack(Close);
        });
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Removing before adding keeps a single subscription if the page is shown more than
            // once.
            keyboardBehavior.KeyUp -= OnKeyUp;
            keyboardBehavior.KeyUp += OnKeyUp;
            Behaviors.Add(keyboardBehavior);

            Global.GoBackCallBack = Close;

            await LoadImages();
            SetButtons();
        });
    }
    private void OnKeyUp(object? sender, KeyPressedEventArgs args)
    {
        Global.Safe(GetType().Name, async () =>
        {
            // Keys are ignored while another popup is above this page.
            if (!Global.IsTopmostPopup(this)) return;

            // Y is a letter typed into the name while that field has the focus, not a shortcut.
            if (args.Key == KeyboardKeys.Save || (args.Key == KeyboardKeys.Y && !tbName.IsFocused) || args.Key == KeyboardKeys.SoftRight)
            {
                args.Handled = true;
                btnSave_Clicked(sender, EventArgs.Empty);
            }

            if (args.Key == KeyboardKeys.Clear)
            {
                args.Handled = true;
                btnClose_Clicked(sender, EventArgs.Empty);
            }
        });
    }

    /// <summary>
    /// Used as the shared go-back callback; passes null sender and args, which btnClose_Clicked
    /// accepts.
    /// </summary>
    private void Close() => btnClose_Clicked(null, null);

    #endregion

    private void SetButtons()
    { 
        var hasBitmap = _editBitmap != null;
        btnSave.IsEnabled = btnReset.IsEnabled = nudTolerance.IsEnabled = btnClearArea.IsEnabled = lTolerance.IsEnabled = tbName.IsEnabled = hasBitmap;
    }
    private async Task LoadImages()
    {
        // Items from the previous load are disposed before they are replaced.
        if (lbImages.ItemsSource is List<ImageData> oldList)
        {
            foreach (var item in oldList) item.Dispose();
        }

        var dtoList = await Global.API.GetImages(Global.Patient?.PatID ?? Guid.Empty);

        var displayItems = new List<ImageData>();
        foreach (var dto in dtoList)
        {
            // Saved images carry a non-zero sub-second part (see btnSave), so a fractional
            // timestamp marks a local save to convert to local time; a whole-second value is shown
            // as stored.
            if (dto.ImageDateTime.Ticks % TimeSpan.TicksPerSecond != 0)
                displayItems.Add(new ImageData(dto.ImageId ?? Guid.Empty, dto.ImageDateTime.ToLocalTime(), dto.Name));
            else
                displayItems.Add(new ImageData(dto.ImageId ?? Guid.Empty, dto.ImageDateTime, dto.Name));
        }

        lbImages.ItemsSource = displayItems;
    }

    private void lbImages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While editing, the preview shows the working bitmap, so picking a list item changes
        // neither preview nor name.
        if (_editBitmap != null) return;
        sPreview.InvalidateSurface();

        if (lbImages.SelectedItem is ImageData item)
        {
            tbName.Text = item.Name;
        }
    }

    private async void btnLoadImage_Clicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {

            if (_editBitmap != null && !await ConfirmDiscard())
            {
                return;
            }

            var result = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Select Image",
#if WINDOWS || MACCATALYST
                // The platform's image filter; a build for no platform has none.
                FileTypes = FilePickerFileType.Images
#endif
            });

            if (result == null) return;

            _loadedFilePath = result.FullPath;
            tbName.Text = Path.GetFileNameWithoutExtension(result.FileName);

            // Read from the path, as Reset does (a build for no platform has no OpenReadAsync).
            await using var stream = File.OpenRead(result.FullPath);
            _editBitmap?.Dispose();
            _editBitmap = SKBitmap.Decode(stream);
            
            // An empty frame makes the next paint build a new default frame for the new image
            // size.
            _referenceRect = SKRect.Empty;
            sPreview.InvalidateSurface();

            SetButtons();
        });
    }

    // ------------ Preview / drawing ------------

    private void sPreview_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        var info = e.Info;
        canvas.Clear(SKColors.Transparent);

        bool hasBitmap = _editBitmap != null;
        var selected = lbImages.SelectedItem as ImageData;
        if (!hasBitmap && selected == null) return;

        DrawCheckerboard(canvas, info.Width, info.Height);

        float cw = info.Width;
        float ch = info.Height;
        // While editing, the image gets the middle two-thirds of the view, leaving a margin so the
        // frame can be moved or scaled beyond the image edges.
        var canvasArea = hasBitmap
            ? new SKRect(cw / 6f, ch / 6f, cw * 5f / 6f, ch * 5f / 6f)
            : new SKRect(0, 0, cw, ch);

        float areaW = canvasArea.Width;
        float areaH = canvasArea.Height;

        float imgW, imgH;
        if (hasBitmap)
        {
            imgW = _editBitmap!.Width;
            imgH = _editBitmap.Height;
        }
        else
        {
            var img = selected!.Image;
            if (img == null) return;
            imgW = img.Width;
            imgH = img.Height;
        }

        // Letterbox fit: a wider aspect than the area fills its width and is centred vertically,
        // otherwise it fills the height and is centred horizontally.
        if (imgW / imgH > areaW / areaH)
        {
            var w = areaW;
            var h = areaW * imgH / imgW;
            _imgArea = new SKRect(canvasArea.Left, canvasArea.Top + (areaH - h) / 2f,
                                  canvasArea.Left + w, canvasArea.Top + (areaH - h) / 2f + h);
        }
        else
        {
            var h = areaH;
            var w = areaH * imgW / imgH;
            _imgArea = new SKRect(canvasArea.Left + (areaW - w) / 2f, canvasArea.Top,
                                  canvasArea.Left + (areaW - w) / 2f + w, canvasArea.Top + h);
        }

        if (hasBitmap)
        {
            using var eyeImage = SKImage.FromBitmap(_editBitmap!);
            canvas.DrawImage(eyeImage, _imgArea, SKSamplingOptions.Default, null);
            if (_referenceRect.IsEmpty)
            {
                float rIw = _imgArea.Width;
                // 1415 by 1439 is used when the spine image isn't available; btnSave uses the same
                // fallback so the frame and output keep the same aspect.
                float spW = Global.Images.Spine?.Width ?? 1415;
                float spH = Global.Images.Spine?.Height ?? 1439;
                float rH = rIw * spH / spW;

                // The initial frame matches the image width with the spine aspect and is centred
                // vertically on the image; ty is negative when the frame is taller than the image.
                float ty = (_imgArea.Height - rH) / 2f;
                // _referenceRect is kept relative to _imgArea's top-left, so it follows the image
                // when the view is resized.
                _referenceRect = new SKRect(0, ty, rIw, ty + rH);
            }

            DrawReference(canvas,
                _imgArea.Left + _referenceRect.Left,
                _imgArea.Top + _referenceRect.Top,
                _referenceRect.Width,
                _referenceRect.Height);
        }
        else
        {
            canvas.DrawImage(selected!.Image!, _imgArea, SKSamplingOptions.Default, null);
        }
    }
    private static void DrawCheckerboard(SKCanvas canvas, int w, int h)
    {
        using var paintA = new SKPaint { Color = SKColors.LightGray };
        using var paintB = new SKPaint { Color = SKColors.White };
        // Uses <= so a partial tile covers any remainder at the right and bottom edges.
        for (int x = 0; x <= w / 8; x++)
            for (int y = 0; y <= h / 8; y++)
                canvas.DrawRect(SKRect.Create(x * 8f, y * 8f, 8f, 8f),
                    (x + y) % 2 == 0 ? paintA : paintB);
    }

    private void DrawReference(SKCanvas canvas, float x, float y, float w, float h)
    {
        if (Global.Images.Spine != null)
        {
            // 102 of 255 alpha draws the reference at about 40% opacity so the image shows
            // through.
            using var whiteOverlayPaint = new SKPaint { Color = new SKColor(255, 255, 255, 102) };
            canvas.DrawImage(Global.Images.Spine, new SKRect(x, y, x + w, y + h), new SKSamplingOptions(), whiteOverlayPaint);
        }

        using var redPaint = new SKPaint
        {
            Color = _borderColor,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3,
            IsAntialias = true
        };

        // Corner arc radius is one-fortieth of the frame width, so the handles scale with the
        // frame.
        float limLen = w / 40f;

        canvas.DrawArc(SKRect.Create(x - limLen, y - limLen, 2 * limLen, 2 * limLen), 0, 90, false, redPaint);
        canvas.DrawArc(SKRect.Create(x + w - limLen, y - limLen, 2 * limLen, 2 * limLen), 90, 90, false, redPaint);
        canvas.DrawArc(SKRect.Create(x - limLen, y + h - limLen, 2 * limLen, 2 * limLen), 270, 90, false, redPaint);
        canvas.DrawArc(SKRect.Create(x + w - limLen, y + h - limLen, 2 * limLen, 2 * limLen), 180, 90, false, redPaint);

        canvas.DrawRect(new SKRect(x, y, x + w, y + h), redPaint);
    }

    // ------------ Touch (rectangle drag/scale + flood fill) ------------

    private void sPreview_Touch(object sender, SKTouchEventArgs e)
    {
        if (_editBitmap == null) return;

        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                OnPreviewPressed(e.Location);
                break;
            case SKTouchAction.Moved:
                OnPreviewMoved(e.Location);
                break;
            case SKTouchAction.Released:
                OnPreviewReleased(e.Location);
                break;
        }

        e.Handled = true;
    }

    private void OnPreviewPressed(SKPoint loc)
    {
        // In clearing mode a press starts no drag; the release does the fill instead.
        if (_clearingMode) return;

        _dragStartLocation = loc;
        _dragging = true;
        // Moves are applied to this snapshot rather than accumulated, so each Moved event is
        // absolute from the press.
        _dragStartRect = _referenceRect;

        var absReferenceOrigin = new SKPoint(
            _imgArea.Left + _referenceRect.Left,
            _imgArea.Top + _referenceRect.Top);
        float refW = _referenceRect.Width;
        float refH = _referenceRect.Height;

        // A press within 20 view units of any frame corner scales the frame; anywhere else moves
        // it.
        bool isNearCorner =
            Dist(loc.X, loc.Y, absReferenceOrigin.X, absReferenceOrigin.Y) < 20 ||
            Dist(loc.X, loc.Y, absReferenceOrigin.X + refW, absReferenceOrigin.Y) < 20 ||
            Dist(loc.X, loc.Y, absReferenceOrigin.X, absReferenceOrigin.Y + refH) < 20 ||
            Dist(loc.X, loc.Y, absReferenceOrigin.X + refW, absReferenceOrigin.Y + refH) < 20;

        _draggingImage = !isNearCorner;
    }

    private void OnPreviewMoved(SKPoint loc)
    {
        if (!_dragging) return;
        float dx = loc.X - _dragStartLocation.X;
        float dy = loc.Y - _dragStartLocation.Y;

        if (_draggingImage)
        {
            _referenceRect = new SKRect(
                _dragStartRect.Left + dx, _dragStartRect.Top + dy,
                _dragStartRect.Right + dx, _dragStartRect.Bottom + dy);
        }
        else
        {
            // Scaling is about the frame centre at drag start, by the ratio of current to starting
            // pointer distance from it, so width and height keep their ratio.
            double absCentreX = _imgArea.Left + _dragStartRect.Left + _dragStartRect.Width / 2.0;
            double absCentreY = _imgArea.Top + _dragStartRect.Top + _dragStartRect.Height / 2.0;

            double startDist = Dist(_dragStartLocation.X, _dragStartLocation.Y, absCentreX, absCentreY);
            double curDist = Dist(loc.X, loc.Y, absCentreX, absCentreY);
            // A press exactly on the centre gives a zero start distance; scaling is skipped then
            // to avoid dividing by zero.
            if (startDist > 0)
            {
                float factor = (float)(curDist / startDist);
                float nw = _dragStartRect.Width * factor;
                float nh = _dragStartRect.Height * factor;

                float nl = _dragStartRect.Left - (nw - _dragStartRect.Width) / 2f;
                float nt = _dragStartRect.Top - (nh - _dragStartRect.Height) / 2f;
                _referenceRect = new SKRect(nl, nt, nl + nw, nt + nh);
            }
        }

        sPreview.InvalidateSurface();
    }

    private void OnPreviewReleased(SKPoint loc)
    {
        // Clearing mode ends after one fill, so each Clear Area click allows one erase.
        if (_clearingMode)
        {
            PerformFloodFill(loc);
            _clearingMode = false;
            btnClearArea.BackgroundColor = null;
            sPreview.InvalidateSurface();
            return;
        }

        _dragging = false;
    }

    private void PerformFloodFill(SKPoint loc)
    {
        if (_editBitmap == null || _imgArea.Width <= 0 || _imgArea.Height <= 0) return;

        // Maps the touch point from view coordinates into bitmap pixels through the letterboxed
        // _imgArea. Example: a bitmap 1000 wide shown 500 wide puts a touch 100 right of the left
        // edge at px 200.
        int px = (int)((loc.X - _imgArea.Left) * _editBitmap.Width / _imgArea.Width);
        int py = (int)((loc.Y - _imgArea.Top) * _editBitmap.Height / _imgArea.Height);
        if (px < 0 || py < 0 || px >= _editBitmap.Width || py >= _editBitmap.Height) return;

        int tolerance = (int)nudTolerance.Value;
        // Tolerance 1..100 maps linearly to 0..255 per channel, then squared to compare with
        // ColorDist. Example: 50 gives 127.5, so a threshold of 16256.
        int thresholdSq = (int)((tolerance * 255.0 / 100.0) * (tolerance * 255.0 / 100.0));

        Fill4(_editBitmap, px, py, _editBitmap.GetPixel(px, py), SKColors.Transparent, thresholdSq);
    }

    private static int ColorDist(SKColor a, SKColor b)
    {
        int da = a.Alpha - b.Alpha;
        int dr = a.Red - b.Red;
        int dg = a.Green - b.Green;
        int db = a.Blue - b.Blue;
        return da * da + dr * dr + dg * dg + db * db;
    }

    private static void Fill4(SKBitmap bmp, int startX, int startY, SKColor target, SKColor fill, int threshold)
    {
        // If the target is already within threshold of the fill colour, filled pixels would still
        // match and be pushed again forever; this exits first.
        if (ColorDist(target, fill) < threshold) return;
        // An explicit stack avoids the recursion depth limit on large regions; pixels may be
        // pushed many times and are rejected when popped.
        var stack = new Stack<(int x, int y)>();
        stack.Push((startX, startY));

        while (stack.Count > 0)
        {
            var (x, y) = stack.Pop();
            if (x < 0 || y < 0 || x >= bmp.Width || y >= bmp.Height) continue;
            // The test is against the start colour, not neighbours, so the region can't drift.
            // Each filled pixel becomes transparent and so stops matching, which ends the loop.
            if (ColorDist(bmp.GetPixel(x, y), target) >= threshold) continue;

            bmp.SetPixel(x, y, fill);
            stack.Push((x, y + 1));
            stack.Push((x, y - 1));
            stack.Push((x + 1, y));
            stack.Push((x - 1, y));
        }
    }

    private static double Dist(double x1, double y1, double x2, double y2)
        => Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

    // ------------ Buttons ------------

    private void btnClearArea_Clicked(object sender, EventArgs e)
    {
        _clearingMode = !_clearingMode;
        btnClearArea.BackgroundColor = _clearingMode ? Colors.Orange : null;
    }

    private void nudTolerance_ValueChanged(object sender, ValueChangedEventArgs e)
        => lToleranceValue.Text = ((int)e.NewValue).ToString();

    private async void btnReset_Clicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (string.IsNullOrEmpty(_loadedFilePath)) return;
            
            tbName.Text = Path.GetFileNameWithoutExtension(_loadedFilePath);
            await using var stream = File.OpenRead(_loadedFilePath);

            _editBitmap?.Dispose();
            _editBitmap = SKBitmap.Decode(stream);

            _referenceRect = SKRect.Empty;

            sPreview.InvalidateSurface();
        });
    }

    private async void btnSave_Clicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (Global.Patient == null) return;

            // An empty name is allowed only after confirmation.
            if (tbName.Text == "" &&
                !await DisplayAlertAsync("Confirmation", "Save with no name?", "Yes", "No")) return;

            if (_editBitmap == null || _referenceRect.IsEmpty || _referenceRect.Width <= 0)
            {
                return;
            }

            float refW = Global.Images.Spine?.Width ?? 1415;
            float refH = Global.Images.Spine?.Height ?? 1439;

            // Output size is always the spine reference size, whatever the frame's on-screen size,
            // so saved images line up with the reference.
            int cropW = (int)refW;
            int cropH = (int)refH;

            var crop = new SKBitmap(cropW, cropH, isOpaque: false);
            using (var cropCanvas = new SKCanvas(crop))
            {
                cropCanvas.Clear(SKColors.Transparent);

                // Scales from frame units to output pixels; the image rectangle is then shifted so
                // the frame's top-left lands at the crop origin.
                float scaleX = cropW / _referenceRect.Width;
                float scaleY = cropH / _referenceRect.Height;

                // The destination uses _imgArea's size, so this needs the last painted layout;
                // parts of the image outside the frame fall off the canvas and stay transparent.
                var destRect = new SKRect(
                    left: -_referenceRect.Left * scaleX,
                    top: -_referenceRect.Top * scaleY,
                    right: -_referenceRect.Left * scaleX + _imgArea.Width * scaleX,
                    bottom: -_referenceRect.Top * scaleY + _imgArea.Height * scaleY
                );

                using (var srcImage = SKImage.FromBitmap(_editBitmap))
                    cropCanvas.DrawImage(srcImage, destRect, SKSamplingOptions.Default, null);
            }

            using var skImage = SKImage.FromBitmap(crop);

            var now = DateTime.Now;
            // A whole-second timestamp would be read back by LoadImages as not needing local
            // conversion; adding one microsecond keeps every save on the sub-second path.
            if (now.Ticks % TimeSpan.TicksPerSecond == 0)
            {
                now = now.AddMicroseconds(1);
            }

            var newDto = new ImageDto(null, now,
                skImage.Encode(SKEncodedImageFormat.Png, 100).ToArray(),
                Global.Patient.PatID,
                Global.Settings.ClinicID,
                tbName.Text);
            await Global.API.SaveImage(newDto);

            crop.Dispose();
            _editBitmap?.Dispose();
            _editBitmap = null;
            _referenceRect = SKRect.Empty;

            await LoadImages();
            // Selects the last item, assuming the list is in the order the API returns it.
            lbImages.SelectedItem = (lbImages.ItemsSource as List<ImageData>)?.LastOrDefault();

            SetButtons();
            sPreview.InvalidateSurface();
        });
    }

    private async void btnDelete_Clicked(object sender, EventArgs e)
    {
        Global.Safe(this.GetType().Name, async () =>
        {
            if (_editBitmap != null)
            {
                if (!await DisplayAlertAsync("Confirmation", "Are you sure you want to discard changes?", "Yes", "No")) return;
                _editBitmap.Dispose();
                _editBitmap = null;
                lbImages.SelectedItem = null;
            }
            else
            {
                var selected = lbImages.SelectedItem;
                if (selected is ImageData rec)
                {
                    if (!await DisplayAlertAsync("Confirmation", $"Are you sure you want to delete this image: {rec}?", "Yes", "No")) return;
                    await Global.API.DeleteImage(rec.ImageID);
                    await LoadImages();
                }
            }

            sPreview.InvalidateSurface();
            SetButtons();
        });
    }

    private async void btnClose_Clicked(object? sender, EventArgs? e)
    {

        Global.Safe(this.GetType().Name, async () =>
        {
            if (_editBitmap != null && !await ConfirmDiscard()) return;

            ResultCompletionSource?.TrySetResult(true);
            await Shell.Current.GoToAsync("..");
        });
     
    }

    protected override bool OnBackButtonPressed()
    {
        if (_editBitmap != null)
        {
            Global.Safe(this.GetType().Name, async () =>
            {
                if (await ConfirmDiscard())
                {
                    _editBitmap?.Dispose();
                    _editBitmap = null;
                    btnClose_Clicked(null, null);
                }
            });
            // Returning true stops the default back navigation; closing happens only after the
            // user confirms.
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private Task<bool> ConfirmDiscard()
        => DisplayAlertAsync("Confirmation", "Are you sure you want to discard changes?", "Yes", "No");
}
