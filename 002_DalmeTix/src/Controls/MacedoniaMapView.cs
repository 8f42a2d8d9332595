/*
 * A WinUI control that draws a municipality map on a Win2D canvas through MapRenderer, then
 * overlays a badge and fading city dots and labels, and turns pointer input into hover and
 * selection. Pointer positions are mapped from control space into map-data coordinates with
 * GetMapDisplayBounds, so MapData.FindMunicipality can hit-test them. One 16 ms dispatcher timer
 * drives both the city reveal and the hover-box easing, invalidating the canvas on each tick and
 * stopping once both have finished. On Loaded the control fades and scales in, and raises
 * WindowShapeChanged after 850 ms; Unloaded stops the timer, disposes the renderer and drops the
 * canvas.
 */
using System;
using System.Linq;
using DalmeTix.Services;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;

namespace DalmeTix.Controls;

public sealed class MacedoniaMapView : UserControl
{
    /// <summary>
    /// Colours of the rounded badge that Draw paints at the top-left corner of the map's display
    /// bounds.
    /// </summary>
    internal static readonly Color BadgeBackground = Color.FromArgb(230, 38, 34, 34);
    internal static readonly Color BadgeOutline = Color.FromArgb(255, 190, 180, 100);
    internal static readonly Color BadgeText = Color.FromArgb(255, 240, 240, 150);
    /// <summary>
    /// Positions are in a fixed pixel space that Draw maps onto the renderer's display bounds.
    /// Array order is also reveal order: for Skopje (678, 282), x lands at (678-258)/1105 ≈ 0.38 of
    /// the width and y at (282-90)/868 ≈ 0.22 of the height.
    /// </summary>
    private static readonly (string MacedonianName, string EnglishName, double X, double Y)[] Cities =
    [
        ("Крива паланка", "Kriva Palanka", 1059, 173), ("Куманово", "Kumanovo", 830, 252),
        ("Тетово", "Tetovo", 492, 256), ("Скопје", "Skopje", 678, 282),
        ("Делечево", "Delchevo", 1248, 337), ("Кочани", "Kochani", 1098, 309),
        ("Гостивар", "Gostivar", 430, 415), ("Штип", "Shtip", 1038, 444),
        ("Велес", "Veles", 833, 454), ("Кичево", "Kichevo", 474, 544),
        ("Дебар", "Debar", 290, 570), ("Неготино", "Negotino", 971, 593),
        ("Струмица", "Strumica", 1208, 603), ("Кавадарци", "Kavadarci", 926, 646),
        ("Прилеп", "Prilep", 760, 694), ("Дојран", "Dojran", 1217, 739),
        ("Гевгелија", "Gevgelija", 1048, 738), ("Струга", "Struga", 350, 702),
        ("Охрид", "Ohrid", 417, 819), ("Ресен", "Resen", 505, 873), ("Битола", "Bitola", 616, 855)];
    private readonly MapData data;
    private readonly Language language;
    private readonly MapRenderer renderer;
    private CanvasControl? canvas;
    private readonly DispatcherQueueTimer animationTimer;
    /// <summary>
    /// Stopwatch timestamps, where zero means never started: AdvanceDrawingAnimation reads that as
    /// 0 ms for the cities and as a finished tween for hover.
    /// </summary>
    private long citiesStarted, hoverStarted;
    private double hoverFrom, hoverTo;
    public string? SelectedName { get; private set; }
    public event Action<Municipality>? MunicipalitySelected;
    public event Action? WindowShapeChanged;
    public bool IsEntryAnimating { get; private set; } = true;
    /// <summary>
    /// Measured in city steps, from 0 up to Cities.Length - 1 + 2 + 3.5, which is 25.5 for the 21
    /// cities.
    /// </summary>
    private double CityRevealProgress { get; set; }
    private double HoverBoxProgress { get; set; }
    /// <summary>
    /// Index into data.Municipalities, or -1 when the pointer is over no municipality.
    /// </summary>
    private int hovered = -1;
    public MacedoniaMapView(MapData data, Language language, string? selected = null)
    {
        this.data = data; this.language = language;
        renderer = new MapRenderer(data, preview: false, municipalityName: "Кичево");
        animationTimer = DispatcherQueue.CreateTimer();
        animationTimer.Interval = TimeSpan.FromMilliseconds(16);
        animationTimer.Tick += (_, _) => AdvanceDrawingAnimation();
        SelectedName = selected;
        Background = new SolidColorBrush(Colors.Transparent);
        // Passing true for handledEventsToo means pointer events still reach these handlers when
        // the canvas child has already marked them handled.
        AddHandler(PointerMovedEvent, new PointerEventHandler((_, args) =>
            SetHoveredMunicipality(FindMunicipality(args.GetCurrentPoint(this).Position))), true);
        AddHandler(PointerExitedEvent, new PointerEventHandler((_, _) => SetHoveredMunicipality(-1)), true);
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, args) =>
        {
            var point = args.GetCurrentPoint(this);
            // Only a left-button press selects; other buttons leave the selection unchanged.
            if (!point.Properties.IsLeftButtonPressed) return;
            int index = FindMunicipality(point.Position);
            if (index < 0) return;
            // Select runs before the event is raised, so subscribers already see the new
            // SelectedName.
            Select(data.Municipalities[index].Name);
            MunicipalitySelected?.Invoke(data.Municipalities[index]);
            args.Handled = true;
        }), true);
        // AttachCanvas is called again because Unloaded removes the canvas, so a reloaded control
        // gets a fresh one. Opacity, reveal timing and IsEntryAnimating are all reset so the entry
        // plays again on every load.
        Loaded += (_, _) =>
        {
            AttachCanvas();
            Opacity = 0;
            Fade(this, 0, 1, 650, 0);
            CityRevealProgress = 0;
            citiesStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            IsEntryAnimating = true;
            animationTimer.Start();
            var pop = new ScaleTransform { ScaleX = 0.88, ScaleY = 0.88 };
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = pop;
            // Each axis gets its own storyboard with the same 800 ms BackEase, whose amplitude of
            // 0.2 overshoots slightly past 1 before settling.
            foreach (var property in new[] { "ScaleX", "ScaleY" })
            {
                var scale = new DoubleAnimation
                {
                    From = 0.88, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(800)),
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.2 }
                };
                Storyboard.SetTarget(scale, pop); Storyboard.SetTargetProperty(scale, property);
                var storyboard = new Storyboard(); storyboard.Children.Add(scale); storyboard.Begin();
            }
        };
        // Stopping the timer first keeps ticks from invalidating a canvas that is about to be
        // removed.
        Unloaded += (_, _) =>
        {
            animationTimer.Stop();
            renderer.Dispose();
            canvas?.RemoveFromVisualTree(); canvas = null; Content = null;
        };
        // Attaching here gives the control content before Loaded fires; the guard in AttachCanvas
        // keeps the Loaded call from adding a second canvas.
        AttachCanvas();
    }
    public void Select(string name)
    {
        SelectedName = name;
        canvas?.Invalidate();
    }
    /// <summary>
    /// Returns the rectangle the map occupies inside this control, preserving the
    /// horizontally compressed aspect of the map bounds.
    /// </summary>
    public Rect GetMapDisplayBounds()
    {
        var b = data.Bounds;
        // With no size there is nothing to map into, and the empty rectangle makes
        // FindMunicipality report no hit.
        if (ActualWidth <= 0 || ActualHeight <= 0) return new Rect();
        // Width is compressed to 0.8 and the fit is shrunk to 0.9 for a margin. With bounds
        // 1000×800 in a 1200×900 control, scale = min(1.5, 1.125) × 0.9 = 1.0125, which gives an
        // 810×810 rectangle at (195, 45).
        double scale = Math.Min(ActualWidth / (b.Width * .8), ActualHeight / b.Height) * .9;
        return new Rect((ActualWidth - b.Width * scale * .8) / 2,
            (ActualHeight - b.Height * scale) / 2, b.Width * scale * .8, b.Height * scale);
    }
    private int FindMunicipality(Point point)
    {
        Rect rect = GetMapDisplayBounds();
        if (rect.Width <= 0 || rect.Height <= 0) return -1;
        // Reverses the display mapping linearly: a point at the rectangle's centre maps to the
        // centre of data.Bounds.
        return data.FindMunicipality(new Point(
            data.Bounds.Left + (point.X - rect.Left) * data.Bounds.Width / rect.Width,
            data.Bounds.Top + (point.Y - rect.Top) * data.Bounds.Height / rect.Height));
    }
    private void SetHoveredMunicipality(int index)
    {
        // Without this guard, every pointer move inside the same municipality would restart the
        // hover tween.
        if (index == hovered) return;
        hovered = index;
        BeginHoverAnimation(index >= 0 ? 1 : 0);
        canvas?.Invalidate();
    }
    private void BeginHoverAnimation(double target)
    {
        // Starting from the current progress lets a tween that is reversed halfway continue from
        // where it is instead of jumping.
        hoverFrom = HoverBoxProgress; hoverTo = target;
        hoverStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        animationTimer.Start();
    }
    private void AdvanceDrawingAnimation()
    {
        double cityMs = citiesStarted == 0 ? 0 : System.Diagnostics.Stopwatch.GetElapsedTime(citiesStarted).TotalMilliseconds;
        // The flag clears once 850 ms have passed, just after the 800 ms scale-in, so
        // WindowShapeChanged fires once per load.
        if (IsEntryAnimating && cityMs >= 850)
        {
            IsEntryAnimating = false;
            WindowShapeChanged?.Invoke();
        }
        // The reveal waits 1000 ms and then spans 2550 ms. At 2275 ms, for example, (1275 / 2550)
        // × 25.5 gives 12.75 steps.
        CityRevealProgress = Math.Clamp((cityMs - 1000) / 2550, 0, 1) * (Cities.Length - 1 + 2 + 3.5);
        double hoverT = hoverStarted == 0 ? 1 : Math.Clamp(System.Diagnostics.Stopwatch.GetElapsedTime(hoverStarted).TotalMilliseconds / 180, 0, 1);
        // Cubic ease-out over 180 ms: at t = 0.5 the tween is already 1 - 0.5³ = 0.875 of the way.
        HoverBoxProgress = hoverFrom + (hoverTo - hoverFrom) * (1 - Math.Pow(1 - hoverT, 3));
        canvas?.Invalidate();
        // The timer stops only when both the city reveal and the hover tween have finished;
        // BeginHoverAnimation restarts it.
        if (cityMs >= 1000 + 2550 && hoverT >= 1) animationTimer.Stop();
    }
    private void AttachCanvas()
    {
        if (canvas != null) return;
        canvas = new CanvasControl { ClearColor = Colors.Transparent, IsHitTestVisible = true };
        // Disposes the renderer's held resources whenever the canvas creates its resources,
        // including after the canvas is recreated.
        canvas.CreateResources += (_, _) => renderer.Dispose();
        canvas.Draw += Draw;
        Content = canvas;
    }
    private void Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        CanvasDrawingSession session = args.DrawingSession;
        // The renderer computes DisplayBounds during this call, and the badge and cities are
        // positioned from it.
        renderer.Draw(sender, session, sender.ActualWidth, sender.ActualHeight, SelectedName, hovered, HoverBoxProgress);
        var rect = renderer.DisplayBounds;
        // Before the renderer has a usable size there is nowhere to place the overlays.
        if (rect.Width <= 0) return;
        var badge = new Rect(rect.Left, rect.Top, 162, 58);
        session.FillRoundedRectangle(badge, 10, 10, BadgeBackground);
        session.DrawRoundedRectangle(badge, 10, 10, BadgeOutline, 1);
        using var watermark = new CanvasTextFormat { FontFamily = "Segoe UI", FontSize = 21, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = CanvasHorizontalAlignment.Center, VerticalAlignment = CanvasVerticalAlignment.Center };
        session.DrawText("DalmeTix", badge, BadgeText, watermark);
        // The badge is drawn on every frame, but the cities only once the reveal has started.
        if (CityRevealProgress <= 0) return;
        using var format = new CanvasTextFormat { FontFamily = "Segoe UI", FontSize = 15, WordWrapping = CanvasWordWrapping.NoWrap };
        for (int cityIndex = 0; cityIndex < Cities.Length; cityIndex++)
        {
            var city = Cities[cityIndex]; Point point = new(rect.Left + (city.X - 258) / 1_105.0 * rect.Width, rect.Top + (city.Y - 90) / 868.0 * rect.Height);
            using var layout = new CanvasTextLayout(sender, language.Text(city.MacedonianName, city.EnglishName), format, 0, 0);
            // City i's dot fades in over progress i to i + 3.5. The last city (index 20) finishes
            // its label at 20 + 2 + 3.5 = 25.5, exactly the maximum progress.
            double elapsed = Math.Clamp((CityRevealProgress - cityIndex) / 3.5, 0, 1);
            // The accent fades in first; its label follows two steps later.
            double labelElapsed = Math.Clamp((CityRevealProgress - cityIndex - 2) / 3.5, 0, 1);
            if (elapsed > 0)
            {
                using var accentLayer = session.CreateLayer((float)elapsed);
                // The dot sits 7 px left of the label anchor and is centred on the height of the
                // label's text.
                session.FillCircle((float)(point.X - 7), (float)(point.Y + layout.LayoutBounds.Height / 2), 4,
                    Color.FromArgb(255, 150, 200, 200));
            }
            if (labelElapsed > 0)
            {
                using var layer = session.CreateLayer((float)labelElapsed);
                session.DrawTextLayout(layout, (float)point.X, (float)point.Y,
                    Color.FromArgb(255, 230, 238, 236));
            }
        }
    }
    /// <summary>
    /// Eased opacity tween; the Loaded handler uses it for the 650 ms fade-in.
    /// </summary>
    public static void Fade(UIElement target, double from, double to, int duration, int delay = 0)
        => Animate(target, "Opacity", from, to, duration, delay, true);
    private static void Animate(DependencyObject target, string property, double from, double to, int duration, int delay = 0, bool ease = false)
    {
        // EnableDependentAnimation lets the storyboard animate properties that run on the UI
        // thread rather than the compositor.
        var animation = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromMilliseconds(duration)),
            EnableDependentAnimation = true,
            BeginTime = TimeSpan.FromMilliseconds(delay) };
        if (ease) animation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        Storyboard.SetTarget(animation, target); Storyboard.SetTargetProperty(animation, property);
        var storyboard = new Storyboard(); storyboard.Children.Add(animation); storyboard.Begin();
    }
}
