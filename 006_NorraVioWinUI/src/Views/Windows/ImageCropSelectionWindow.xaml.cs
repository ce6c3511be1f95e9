/*
 * Shows one image in a window and lets the user drag rectangles over it, converting each from
 * on-screen coordinates into source-pixel crop areas. A caller awaits ShowForSelectionsAsync (or
 * the single-result wrapper), which decodes the image, activates the window and waits on a task
 * that Process completes with the area list, and Cancel or closing completes with null. Pointer
 * handlers track a drag in display coordinates, and a finished drag becomes an entry in _areas,
 * the ordered list that drives both the bound Areas collection and the canvas overlays. Areas
 * accepted with Process are kept per file path in a static dictionary and restored when the same
 * path is opened again in this process.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Services;
using System.Collections.ObjectModel;
using Windows.Foundation;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class ImageCropSelectionWindow : Window
{
    /// <summary>
    /// Shared by every instance for the life of the process; keys compare case-insensitively, so
    /// paths differing only in letter case share saved areas. ProcessAreas_Click stores a copy of
    /// the list rather than _areas itself.
    /// </summary>
    private static readonly Dictionary<string, List<NorraVio.WinUI.Models.ImageCropSelectionResult>> SavedAreasByPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _filePath;
    /// <summary>
    /// Complete and CompleteMany each set only a task that has not completed yet, so the first
    /// outcome wins and a later one, such as the Closed event after Process, is ignored.
    /// </summary>
    private readonly TaskCompletionSource<NorraVio.WinUI.Models.ImageCropSelectionResult?> _completion = new();
    private readonly TaskCompletionSource<IReadOnlyList<NorraVio.WinUI.Models.ImageCropSelectionResult>?> _multiCompletion = new();
    private readonly string _fileName;
    /// <summary>
    /// Holds the areas in processing order; Areas is rebuilt from it by RefreshAreaList, so an
    /// index in one list matches the same index in the other.
    /// </summary>
    private readonly List<NorraVio.WinUI.Models.ImageCropSelectionResult> _areas = new();
    /// <summary>
    /// Cycled through by GetSegmentColor with a modulo, so a segment with color index 6 reuses the
    /// first color.
    /// </summary>
    private static readonly global::Windows.UI.Color[] SegmentColors =
    [
        global::Windows.UI.Color.FromArgb(255, 37, 99, 235),
        global::Windows.UI.Color.FromArgb(255, 5, 150, 105),
        global::Windows.UI.Color.FromArgb(255, 217, 119, 6),
        global::Windows.UI.Color.FromArgb(255, 190, 24, 93),
        global::Windows.UI.Color.FromArgb(255, 124, 58, 237),
        global::Windows.UI.Color.FromArgb(255, 8, 145, 178)
    ];
    /// <summary>
    /// Selection fields are in ImageSurface display units, not image pixels; CreateSelectionResult
    /// converts them.
    /// </summary>
    private Point _selectionStart;
    private Rect _selectionBounds;
    private bool _isSelecting;
    /// <summary>
    /// Zero until decoding succeeds, and every pointer and conversion path bails out while either
    /// is zero.
    /// </summary>
    private uint _pixelWidth;
    private uint _pixelHeight;
    /// <summary>
    /// Ordinal for the next new label; removals do not lower it, so labels stay unique until Clear
    /// resets it.
    /// </summary>
    private int _nextSegmentOrdinal;

    public ObservableCollection<ImageSegmentListItem> Areas { get; } = new();

    public ImageCropSelectionWindow(string filePath, string displayName)
    {
        _filePath = filePath;
        // A blank display name falls back to the file name taken from the path.
        _fileName = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(filePath) : displayName;
        InitializeComponent();
        App.Services.GetRequiredService<AppWindowRegistry>().Register(this);
        Title = "Process image";
        AppWindow.Title = Title;
        AppWindow.Resize(new global::Windows.Graphics.SizeInt32(980, 760));
        Closed += ImageCropSelectionWindow_Closed;
    }

    /// <summary>
    /// Yields the first area in list order, or null when the window was cancelled, closed, or
    /// processed with no areas.
    /// </summary>
    public async Task<NorraVio.WinUI.Models.ImageCropSelectionResult?> ShowForSelectionAsync()
    {
        var results = await ShowForSelectionsAsync();
        return results?.FirstOrDefault();
    }

    /// <summary>
    /// Loading runs before Activate so pixel sizes and restored areas are ready when the window
    /// appears; a load failure still shows the window with an error status, and the task completes
    /// only on Process, Cancel or close.
    /// </summary>
    public async Task<IReadOnlyList<NorraVio.WinUI.Models.ImageCropSelectionResult>?> ShowForSelectionsAsync()
    {
        await LoadImageAsync();
        Activate();
        return await _multiCompletion.Task;
    }

    private async Task LoadImageAsync()
    {
        try
        {
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(_filePath);
            using var stream = await file.OpenReadAsync();
            var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            // Oriented sizes apply the EXIF orientation, so pixel coordinates refer to the upright
            // image as displayed.
            _pixelWidth = decoder.OrientedPixelWidth;
            _pixelHeight = decoder.OrientedPixelHeight;
            // The decoder is used only for dimensions; display goes through a separate BitmapImage
            // built from the same path.
            SourceImage.Source = new BitmapImage(new Uri(_filePath));
            StatusTextBlock.Text = "No areas selected. The whole image will be processed.";
            // Restored only after the pixel size is known, because overlay placement divides by
            // _pixelWidth.
            RestoreSavedAreas();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            StatusTextBlock.Text = "Image could not be opened: " + ex.Message;
        }
    }

    private void ImageSurface_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_pixelWidth == 0 || _pixelHeight == 0) return;
        var point = e.GetCurrentPoint(ImageSurface).Position;
        // A drag must start on the image itself, not on the letterbox margin around it.
        if (!GetDisplayedImageRect().Contains(point))
        {
            StatusTextBlock.Text = "Start inside the image area.";
            return;
        }
        _isSelecting = true;
        _selectionStart = ClampToImage(point);
        _selectionBounds = new Rect(_selectionStart, _selectionStart);
        // Capturing keeps move and release events arriving even when the pointer leaves the
        // surface.
        ImageSurface.CapturePointer(e.Pointer);
        UpdateSelectionRectangle();
    }

    private void ImageSurface_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isSelecting) return;
        // Clamping keeps the rectangle inside the displayed image however far the pointer travels.
        var point = ClampToImage(e.GetCurrentPoint(ImageSurface).Position);
        _selectionBounds = CreateRect(_selectionStart, point);
        UpdateSelectionRectangle();
    }

    private void ImageSurface_PointerReleased(object sender, PointerRoutedEventArgs e) => FinishSelection(e);
    /// <summary>
    /// A cancelled pointer finishes like a release, so a large enough drag is still added.
    /// </summary>
    private void ImageSurface_PointerCanceled(object sender, PointerRoutedEventArgs e) => FinishSelection(e);

    private void FinishSelection(PointerRoutedEventArgs e)
    {
        if (!_isSelecting) return;
        _isSelecting = false;
        ImageSurface.ReleasePointerCapture(e.Pointer);
        // This 8-unit check is in display units; CreateSelectionResult adds a second 10-pixel
        // check in source pixels.
        if (_selectionBounds.Width < 8 || _selectionBounds.Height < 8)
        {
            ResetSelection();
            StatusTextBlock.Text = "Select a larger area before processing.";
            return;
        }
        AddCurrentSelectionAsArea();
    }

    private void ImageSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Overlays are placed from the current surface size, so they are recomputed on resize
        // while stored areas stay in pixels.
        RenderCompletedAreas();
    }
    private void ClearAreas_Click(object sender, RoutedEventArgs e)
    {
        _areas.Clear();
        Areas.Clear();
        // Resetting the ordinal makes the next segment "A" again.
        _nextSegmentOrdinal = 0;
        ResetSelection();
        RenderCompletedAreas();
        StatusTextBlock.Text = "No areas selected. The whole image will be processed.";
    }

    private void AddCurrentSelectionAsArea()
    {
        // Post-increment: the first area gets ordinal 0, label "A" and the first palette color.
        var segmentColorIndex = _nextSegmentOrdinal++;
        var segmentLabel = CreateSegmentLabel(segmentColorIndex);
        var selection = CreateSelectionResult(_areas.Count + 1, segmentLabel, segmentColorIndex);
        if (selection is null)
        {
            StatusTextBlock.Text = "Draw a larger rectangle before adding an area.";
            // Rolls back the ordinal so a rejected rectangle does not consume a label.
            _nextSegmentOrdinal = Math.Max(0, _nextSegmentOrdinal - 1);
            return;
        }
        _areas.Add(selection);
        ResetSelection();
        RefreshAreaList();
        RenderCompletedAreas();
        StatusTextBlock.Text = $"Segment {segmentLabel} added. Draw another area, or choose Process.";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Complete(null);
        Close();
    }

    private void ProcessAreas_Click(object sender, RoutedEventArgs e)
    {
        // An empty list is stored too, and RestoreSavedAreas treats an empty entry as nothing
        // saved.
        SavedAreasByPath[_filePath] = _areas.ToList();
        CompleteMany(_areas.ToList());
        Close();
    }
    private void RestoreSavedAreas()
    {
        if (!SavedAreasByPath.TryGetValue(_filePath, out var savedAreas) || savedAreas.Count == 0)
            return;

        _areas.Clear();
        // AreaNumber is renumbered 1..n in saved order.
        _areas.AddRange(savedAreas.Select((area, index) => CopySelectionWithAreaNumber(area, index + 1)));
        // Next ordinal is the highest parsed label plus one: saved labels "A" and "C" give 2, so
        // the next label is "D"; with no parsable labels, -1 + 1 gives 0.
        _nextSegmentOrdinal = (_areas.Select(area => TryParseSegmentOrdinal(area.SegmentLabel)).DefaultIfEmpty(-1).Max()) + 1;
        RefreshAreaList();
        RenderCompletedAreas();
        StatusTextBlock.Text = $"{_areas.Count} existing segment(s) restored. Draw another area, reorder, remove, or choose Process.";
    }

    private NorraVio.WinUI.Models.ImageCropSelectionResult? CreateSelectionResult(int areaNumber, string segmentLabel, int segmentColorIndex)
    {
        if (_selectionBounds.Width < 8 || _selectionBounds.Height < 8 || _pixelWidth == 0 || _pixelHeight == 0) return null;
        var imageRect = GetDisplayedImageRect();
        // One factor serves both axes because GetDisplayedImageRect scales uniformly.
        var scale = imageRect.Width / _pixelWidth;
        if (scale <= 0) return null;
        // Left and top floor while right and bottom ceil, so partly covered pixels are included;
        // with scale 0.25 and a left edge 10 units into the image, x is 40.
        var x = (uint)Math.Clamp(Math.Floor((_selectionBounds.X - imageRect.X) / scale), 0, _pixelWidth - 1);
        var y = (uint)Math.Clamp(Math.Floor((_selectionBounds.Y - imageRect.Y) / scale), 0, _pixelHeight - 1);
        // Lower bound x + 1 is never above _pixelWidth because x is at most _pixelWidth - 1, so
        // Clamp always gets a valid range and width is at least 1.
        var right = (uint)Math.Clamp(Math.Ceiling((_selectionBounds.Right - imageRect.X) / scale), x + 1, _pixelWidth);
        var bottom = (uint)Math.Clamp(Math.Ceiling((_selectionBounds.Bottom - imageRect.Y) / scale), y + 1, _pixelHeight);
        var width = right - x;
        var height = bottom - y;
        // On an enlarged image with scale 2, an 8-unit drag covers only 4 pixels and is rejected
        // here.
        if (width < 10 || height < 10) return null;
        return new NorraVio.WinUI.Models.ImageCropSelectionResult
        {
            OriginalFilePath = _filePath,
            OriginalFileName = _fileName,
            OriginalPixelWidth = _pixelWidth,
            OriginalPixelHeight = _pixelHeight,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            AreaNumber = areaNumber,
            SegmentLabel = segmentLabel,
            SegmentColorIndex = segmentColorIndex
        };
    }

    private void MoveSegmentUp_Click(object sender, RoutedEventArgs e) => MoveSegment(sender, -1);
    private void MoveSegmentDown_Click(object sender, RoutedEventArgs e) => MoveSegment(sender, 1);

    private void MoveSegment(object sender, int delta)
    {
        // The button's Tag carries the list item's Id, which is matched against Areas to find the
        // shared index.
        if (sender is not FrameworkElement { Tag: string id }) return;
        var currentIndex = Areas.ToList().FindIndex(area => area.Id == id);
        var targetIndex = currentIndex + delta;
        // Moving the first item up or the last item down falls outside the range and does nothing.
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= _areas.Count) return;
        (_areas[currentIndex], _areas[targetIndex]) = (_areas[targetIndex], _areas[currentIndex]);
        UpdateReadingOrderNumbers();
        RefreshAreaList();
        RenderCompletedAreas();
        StatusTextBlock.Text = "Segment order updated. Processing follows the list order.";
    }

    private void RemoveSegment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        var index = Areas.ToList().FindIndex(area => area.Id == id);
        if (index < 0 || index >= _areas.Count) return;
        _areas.RemoveAt(index);
        UpdateReadingOrderNumbers();
        RefreshAreaList();
        RenderCompletedAreas();
        StatusTextBlock.Text = _areas.Count == 0
            ? "No areas selected. The whole image will be processed."
            : $"Segment removed. {_areas.Count} segment(s) will be processed in list order.";
    }

    /// <summary>
    /// Replaces each entry with a renumbered copy; label, color and CreatedAt are carried over
    /// unchanged.
    /// </summary>
    private void UpdateReadingOrderNumbers()
    {
        for (var index = 0; index < _areas.Count; index++)
            _areas[index] = CopySelectionWithAreaNumber(_areas[index], index + 1);
    }

    private void RefreshAreaList()
    {
        Areas.Clear();
        for (var index = 0; index < _areas.Count; index++)
        {
            // Id joins label and CreatedAt ticks and is what the move and remove handlers look up;
            // OrderText is the 1-based position.
            Areas.Add(new ImageSegmentListItem
            {
                Id = $"{_areas[index].SegmentLabel}:{_areas[index].CreatedAt.Ticks}",
                OrderText = (index + 1).ToString(),
                Label = "Segment " + _areas[index].SegmentLabel,
                ColorBrush = new SolidColorBrush(GetSegmentColor(_areas[index].SegmentColorIndex))
            });
        }
    }

    /// <summary>
    /// Copies every field except AreaNumber; a blank label is replaced by one derived from the
    /// position, so area 1 gets "A".
    /// </summary>
    private static NorraVio.WinUI.Models.ImageCropSelectionResult CopySelectionWithAreaNumber(NorraVio.WinUI.Models.ImageCropSelectionResult selection, int areaNumber)
    {
        return new NorraVio.WinUI.Models.ImageCropSelectionResult
        {
            OriginalFilePath = selection.OriginalFilePath,
            OriginalFileName = selection.OriginalFileName,
            OriginalPixelWidth = selection.OriginalPixelWidth,
            OriginalPixelHeight = selection.OriginalPixelHeight,
            X = selection.X,
            Y = selection.Y,
            Width = selection.Width,
            Height = selection.Height,
            AreaNumber = areaNumber,
            SegmentLabel = string.IsNullOrWhiteSpace(selection.SegmentLabel) ? CreateSegmentLabel(Math.Max(0, areaNumber - 1)) : selection.SegmentLabel,
            SegmentColorIndex = selection.SegmentColorIndex,
            CreatedAt = selection.CreatedAt
        };
    }

    /// <summary>
    /// Fits the image uniformly and centres it: an 800x600 surface showing a 2000x1000 image gives
    /// scale min(0.4, 0.6) = 0.4, an 800x400 rect at (0, 100). Returns an empty rect before
    /// decoding or layout.
    /// </summary>
    private Rect GetDisplayedImageRect()
    {
        var width = Math.Max(0, ImageSurface.ActualWidth);
        var height = Math.Max(0, ImageSurface.ActualHeight);
        if (_pixelWidth == 0 || _pixelHeight == 0 || width == 0 || height == 0) return new Rect(0, 0, 0, 0);
        var scale = Math.Min(width / _pixelWidth, height / _pixelHeight);
        var imageWidth = _pixelWidth * scale;
        var imageHeight = _pixelHeight * scale;
        return new Rect((width - imageWidth) / 2, (height - imageHeight) / 2, imageWidth, imageHeight);
    }

    private Point ClampToImage(Point point)
    {
        var imageRect = GetDisplayedImageRect();
        return new Point(Math.Clamp(point.X, imageRect.X, imageRect.Right), Math.Clamp(point.Y, imageRect.Y, imageRect.Bottom));
    }

    /// <summary>
    /// Normalises the corners so a drag in any direction yields a non-negative width and height.
    /// </summary>
    private static Rect CreateRect(Point first, Point second)
    {
        var left = Math.Min(first.X, second.X);
        var top = Math.Min(first.Y, second.Y);
        return new Rect(left, top, Math.Abs(second.X - first.X), Math.Abs(second.Y - first.Y));
    }

    private void UpdateSelectionRectangle()
    {
        SelectionRectangle.Visibility = Visibility.Visible;
        Canvas.SetLeft(SelectionRectangle, _selectionBounds.X);
        Canvas.SetTop(SelectionRectangle, _selectionBounds.Y);
        SelectionRectangle.Width = _selectionBounds.Width;
        SelectionRectangle.Height = _selectionBounds.Height;
    }

    private void ResetSelection()
    {
        // A default Rect has zero size, so the size checks reject it afterwards.
        _selectionBounds = default;
        SelectionRectangle.Visibility = Visibility.Collapsed;
        SelectionRectangle.Width = 0;
        SelectionRectangle.Height = 0;
    }

    private string FormatSelectionStatus()
    {
        var preview = CreateSelectionResult(_areas.Count + 1, CreateSegmentLabel(_nextSegmentOrdinal), _nextSegmentOrdinal);
        if (preview is null)
            return "Select a larger area before processing.";

        var coverage = _pixelWidth > 0 && _pixelHeight > 0
            ? ((double)preview.Width * preview.Height) / ((double)_pixelWidth * _pixelHeight)
            : 0;
        var warning = coverage > 0.65
            ? " This selection is large. A smaller section may be read more reliably."
            : " Clear images around 200 dpi or higher work best.";

        return $"Pending area {_areas.Count + 1}: {preview.Width} x {preview.Height} px.{warning}";
    }

    /// <summary>
    /// Returns early while the named canvas elements are still unset.
    /// </summary>
    private void RenderCompletedAreas()
    {
        if (SelectionCanvas is null || SelectionRectangle is null)
            return;

        // The live selection rectangle is re-added first, so completed overlays, added later, draw
        // above it.
        SelectionCanvas.Children.Clear();
        SelectionCanvas.Children.Add(SelectionRectangle);

        for (var index = 0; index < _areas.Count; index++)
        {
            var area = _areas[index];
            var displayed = GetDisplayedAreaRect(area);
            var segmentColor = GetSegmentColor(area.SegmentColorIndex);
            var rectangle = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = displayed.Width,
                Height = displayed.Height,
                Stroke = new SolidColorBrush(segmentColor),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(global::Windows.UI.Color.FromArgb(46, segmentColor.R, segmentColor.G, segmentColor.B))
            };
            Canvas.SetLeft(rectangle, displayed.X);
            Canvas.SetTop(rectangle, displayed.Y);
            SelectionCanvas.Children.Add(rectangle);

            var label = new Border
            {
                Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(230, segmentColor.R, segmentColor.G, segmentColor.B)),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(area.SegmentLabel) ? CreateSegmentLabel(index) : area.SegmentLabel,
                    Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                }
            };
            Canvas.SetLeft(label, displayed.X + 4);
            Canvas.SetTop(label, displayed.Y + 4);
            SelectionCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Math.Abs keeps a negative index inside the palette; the modulo cycles through the colors.
    /// </summary>
    private static global::Windows.UI.Color GetSegmentColor(int index)
        => SegmentColors[Math.Abs(index) % SegmentColors.Length];

    /// <summary>
    /// Spreadsheet-style lettering: 0 is "A", 25 is "Z", 26 is "AA". For 27, 27 % 26 = 1 gives "B",
    /// then 27 / 26 - 1 = 0 gives "A", then -1 stops, giving "AB". Negative input is treated as 0.
    /// </summary>
    private static string CreateSegmentLabel(int ordinal)
    {
        ordinal = Math.Max(0, ordinal);
        var label = string.Empty;
        do
        {
            var letter = (char)('A' + (ordinal % 26));
            label = letter + label;
            ordinal = ordinal / 26 - 1;
        }
        while (ordinal >= 0);
        return label;
    }

    /// <summary>
    /// Inverse of CreateSegmentLabel, ignoring case and surrounding space: "AB" gives 1 * 26 + 2 =
    /// 28, minus one is 27. Any character outside A to Z gives -1.
    /// </summary>
    private static int TryParseSegmentOrdinal(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return -1;
        var value = 0;
        foreach (var character in label.Trim().ToUpperInvariant())
        {
            if (character is < 'A' or > 'Z') return -1;
            value = value * 26 + (character - 'A' + 1);
        }
        return value - 1;
    }

    /// <summary>
    /// Reverses the pixel conversion, multiplying by the current scale and adding the letterbox
    /// offset.
    /// </summary>
    private Rect GetDisplayedAreaRect(NorraVio.WinUI.Models.ImageCropSelectionResult area)
    {
        var imageRect = GetDisplayedImageRect();
        if (imageRect.Width <= 0 || _pixelWidth == 0) return new Rect(0, 0, 0, 0);
        var scale = imageRect.Width / _pixelWidth;
        return new Rect(imageRect.X + area.X * scale, imageRect.Y + area.Y * scale, area.Width * scale, area.Height * scale);
    }

    /// <summary>
    /// Closing completes with null; after Process or Cancel both tasks are already done and this
    /// changes nothing.
    /// </summary>
    private void ImageCropSelectionWindow_Closed(object sender, WindowEventArgs args) => Complete(null);

    /// <summary>
    /// A single result becomes a one-element list for the multi-area task, and null stays null.
    /// </summary>
    private void Complete(NorraVio.WinUI.Models.ImageCropSelectionResult? result)
    {
        if (!_completion.Task.IsCompleted)
            _completion.SetResult(result);
        if (!_multiCompletion.Task.IsCompleted)
            _multiCompletion.SetResult(result is null ? null : [result]);
    }

    /// <summary>
    /// Also completes the single-result task with the first area, or null for an empty list.
    /// </summary>
    private void CompleteMany(IReadOnlyList<NorraVio.WinUI.Models.ImageCropSelectionResult> results)
    {
        if (!_multiCompletion.Task.IsCompleted)
            _multiCompletion.SetResult(results);
        if (!_completion.Task.IsCompleted)
            _completion.SetResult(results?.FirstOrDefault());
    }
}
