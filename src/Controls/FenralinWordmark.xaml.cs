/*
 * Draws a wordmark whose magenta and cyan layers are replaced by composition sprites that blend
 * each layer's SVG with the backdrop: Multiply in the light theme, LinearDodge in the dark.
 * Loading and each theme change queue a low-priority dispatcher callback, and a one-slot semaphore
 * lets only one ApplyThemeAsync run at a time. ApplyThemeAsync resets all three images to
 * SourceOver compositing. EnsureBlendSpritesAsync then renders each SVG onto a Win2D drawing
 * surface, wraps it in a blend-effect sprite and attaches the sprite as that image's child visual.
 * The initialized flag and the current mode decide whether a rebuild can be skipped.
 */
using System;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.Graphics.Canvas.UI.Composition;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BriroLia.Controls;

public sealed partial class FenralinWordmark : UserControl
{
    // Each blended SVG layer is rendered through Win2D into a composition
    // surface and hosted as the Image element's child visual, behind a
    // sprite visual with a blend effect.
    const string MagentaSvgPath = "Assets\\Logo\\brirolia-wordmark-magenta.svg";
    const string CyanSvgPath = "Assets\\Logo\\brirolia-wordmark-cyan.svg";

    SpriteVisual? _magentaSprite;
    SpriteVisual? _cyanSprite;
    /// <summary>
    /// Compared only once _spritesInitialized is true, so its Multiply starting value never
    /// prevents the first build.
    /// </summary>
    BlendEffectMode _currentMode = BlendEffectMode.Multiply;
    /// <summary>
    /// Set on the first build and never cleared, so the image sources are nulled only once.
    /// </summary>
    bool _spritesInitialized;
    readonly SemaphoreSlim _applyGate = new(1, 1);

    public FenralinWordmark()
    {
        this.InitializeComponent();

        this.Loaded += (_, _) => QueueApplyTheme();
        this.ActualThemeChanged += (_, _) => QueueApplyTheme();
    }

    private void QueueApplyTheme()
    {
        // Apply on a later, low-priority dispatcher pass.
        //
        // The semaphore prevents two overlapping applies from racing on the
        // shared composition resources while the awaits below let async work
        // interleave with the dispatcher.
        this.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
        {
            // A theme change that arrives during a build waits here instead of being dropped, and
            // it reads ActualTheme only when its turn comes.
            await _applyGate.WaitAsync();
            try
            {
                await ApplyThemeAsync();
            }
            catch
            {
                // swallow — a transient composition failure shouldn't tear
                // the whole UI down.
            }
            finally
            {
                // Released in finally so a failed apply cannot block every later apply.
                _applyGate.Release();
            }
        });
    }

    private async Task ApplyThemeAsync()
    {
        BlendEffectMode mode = this.ActualTheme == ElementTheme.Dark ? BlendEffectMode.LinearDodge : BlendEffectMode.Multiply;

        // These resets run on every apply, even when the sprite rebuild below is skipped.
        SetCompositeMode(YellowImage, CompositionCompositeMode.SourceOver);
        SetCompositeMode(MagentaImage, CompositionCompositeMode.SourceOver);
        SetCompositeMode(CyanImage, CompositionCompositeMode.SourceOver);

        await EnsureBlendSpritesAsync(mode);
    }

    private async Task EnsureBlendSpritesAsync(BlendEffectMode mode)
    {
        // Idempotent: rebuild the sprites only when the blend mode actually
        // changes.
        if (_spritesInitialized && _currentMode == mode)
            return;

        // One compositor, taken from the magenta image's visual, serves both layers.
        Compositor compositor = ElementCompositionPreview
            .GetElementVisual(MagentaImage).Compositor;

        // Use the shared CanvasDevice so the composition surfaces live on the
        // same device as other Win2D resources.
        CanvasDevice device = CanvasDevice.GetSharedDevice();
        // A new composition graphics device is created on each rebuild.
        CompositionGraphicsDevice graphicsDevice = CanvasComposition
            .CreateCompositionGraphicsDevice(compositor, device);

        // The cyan layer is sized from MagentaImage as well, so both surfaces and sprites share
        // this size.
        Vector2 size = new((float)MagentaImage.Width, (float)MagentaImage.Height);
        // One backdrop brush is shared by both sprites and feeds each blend effect's background
        // input.
        CompositionBackdropBrush backdropBrush = compositor.CreateBackdropBrush();

        // On first run, clear the Image sources so only the blended sprites
        // are drawn for these layers.
        if (!_spritesInitialized)
        {
            // The sources are cleared so the images' own content is not drawn under the blended
            // sprites.
            MagentaImage.Source = null;
            CyanImage.Source = null;
            _spritesInitialized = true;
        }

        CompositionDrawingSurface magentaSurface =
            await RenderSvgSurfaceAsync(MagentaSvgPath, graphicsDevice, device, size);
        // Reassigning the field and the child visual replaces the sprite from the previous mode.
        _magentaSprite = BuildBlendSprite(compositor, mode, backdropBrush,
            compositor.CreateSurfaceBrush(magentaSurface), size);
        ElementCompositionPreview.SetElementChildVisual(MagentaImage, _magentaSprite);

        CompositionDrawingSurface cyanSurface =
            await RenderSvgSurfaceAsync(CyanSvgPath, graphicsDevice, device, size);
        _cyanSprite = BuildBlendSprite(compositor, mode, backdropBrush,
            compositor.CreateSurfaceBrush(cyanSurface), size);
        ElementCompositionPreview.SetElementChildVisual(CyanImage, _cyanSprite);

        // The mode is recorded only after both sprites are attached, so if rendering throws, the
        // next apply still sees a mismatch and retries.
        _currentMode = mode;
    }

    private static SpriteVisual BuildBlendSprite(
        Compositor compositor,
        BlendEffectMode mode,
        CompositionBrush backdrop,
        CompositionBrush foreground,
        Vector2 size)
    {
        // The names "backdrop" and "source" must match the SetSourceParameter calls below, or the
        // brush has unbound inputs.
        BlendEffect blendEffect = new()
        {
            Mode = mode,
            Background = new CompositionEffectSourceParameter("backdrop"),
            Foreground = new CompositionEffectSourceParameter("source"),
        };

        CompositionEffectBrush effectBrush = compositor
            .CreateEffectFactory(blendEffect)
            .CreateBrush();
        effectBrush.SetSourceParameter("backdrop", backdrop);
        effectBrush.SetSourceParameter("source", foreground);

        SpriteVisual sprite = compositor.CreateSpriteVisual();
        sprite.Brush = effectBrush;
        sprite.Size = size;
        return sprite;
    }

    private static async Task<CompositionDrawingSurface> RenderSvgSurfaceAsync(
        string relativeAssetPath,
        CompositionGraphicsDevice graphicsDevice,
        CanvasDevice device,
        Vector2 size)
    {
        // Backslashes in the asset constant become the platform separator before the path is
        // joined to the app base directory.
        StorageFile file = await StorageFile
            .GetFileFromPathAsync(Path.Combine(AppContext.BaseDirectory, relativeAssetPath.Replace('\\', Path.DirectorySeparatorChar)));

        CompositionDrawingSurface surface = graphicsDevice.CreateDrawingSurface(
            new Size(size.X, size.Y),
            Microsoft.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            Microsoft.Graphics.DirectX.DirectXAlphaMode.Premultiplied);

        using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
        using CanvasSvgDocument svg = await CanvasSvgDocument.LoadAsync(device, stream);
        using CanvasDrawingSession ds = CanvasComposition.CreateDrawingSession(surface);
        // Clearing to transparent keeps pixels outside the SVG shapes empty instead of leaving
        // undefined surface content.
        ds.Clear(Microsoft.UI.Colors.Transparent);
        // DrawSvg scales the document to the surface size.
        ds.DrawSvg(svg, new Size(size.X, size.Y));

        return surface;
    }

    private static void SetCompositeMode(UIElement element, CompositionCompositeMode mode)
    {
        // The mode is set on the element's own composition visual, which also hosts the blend
        // sprite as its child.
        ElementCompositionPreview.GetElementVisual(element).CompositeMode = mode;
    }

    private void Root_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The last argument requests animated transitions between the visual states.
        VisualStateManager.GoToState(this, "Hovered", true);
    }

    private void Root_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        VisualStateManager.GoToState(this, "Normal", true);
    }
}
