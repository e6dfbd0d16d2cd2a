/*
 * Provides TextColorTo for TimePicker and SearchBar, animating the text color from its current
 * value to a target. The animation is built as four channel animations (red, green, blue, alpha),
 * each spanning the full 0..1 timeline. They are combined into one Animation and committed on the
 * element under the name "TextColorTo". The returned Task<bool> completes with true from the
 * finished callback, or with false when setup throws ArgumentException. The SearchBar class
 * repeats the TimePicker logic but reads and writes TextColor through an InputView cast.
 */
using global::CommunityToolkit.Maui.Core.Extensions;

namespace Microsoft.Maui.Controls;

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "15.0.1.0")]
internal static partial class ColorAnimationExtensions_TimePicker
{
    /// <summary>
    /// rate is the number of milliseconds between frames and length is the total duration in
    /// milliseconds, so the defaults of 16 and 250 give about 15 updates.
    /// </summary>
    public static global::System.Threading.Tasks.Task<bool> TextColorTo(
        this global::Microsoft.Maui.Controls.TimePicker element,
        global::Microsoft.Maui.Graphics.Color color,
        uint rate = 16,
        uint length = 250,
        global::Microsoft.Maui.Easing? easing = null,
        global::System.Threading.CancellationToken token = default)
    {
        // A token that is already canceled throws before any color is touched; later cancellation
        // only ends the caller's wait.
        token.ThrowIfCancellationRequested();
        global::System.ArgumentNullException.ThrowIfNull(element);
        global::System.ArgumentNullException.ThrowIfNull(color);

        if (element is not global::Microsoft.Maui.Controls.ITextStyle)
        {
            throw new global::System.ArgumentException($"Element must implement {nameof(global::Microsoft.Maui.Controls.ITextStyle)}", nameof(element));
        }

        var elementWithTextColor = (global::Microsoft.Maui.Controls.ITextStyle)element;

        global::Microsoft.Maui.Graphics.Color initialTextColor = elementWithTextColor.TextColor;
        // A null starting color becomes Transparent, so each channel animation has numbers to
        // start from; a fade to opaque red then starts from alpha 0.
        if (initialTextColor is null)
        {
            elementWithTextColor.TextColor = initialTextColor = global::Microsoft.Maui.Graphics.Colors.Transparent;
        }

        var animationCompletionSource = new global::System.Threading.Tasks.TaskCompletionSource<bool>();

        try
        {
            var animation = new global::Microsoft.Maui.Controls.Animation();
            // Each Create call reads its starting channel value from TextColor at this moment,
            // before Commit starts the animation.
            animation.Add(0d, 1d, CreateRedTextColorAnimation(element, color.Red));
            animation.Add(0d, 1d, CreateGreenTextColorAnimation(element, color.Green));
            animation.Add(0d, 1d, CreateBlueTextColorAnimation(element, color.Blue));
            animation.Add(0d, 1d, CreateAlphaTextColorAnimation(element, color.Alpha));
            // The finished callback completes the task with true.
            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) => animationCompletionSource.SetResult(true));
        }
        catch (global::System.ArgumentException e)
        {
            // Only ArgumentException from building or committing is caught; it is traced and the
            // task completes with false instead of throwing.
            global::System.Diagnostics.Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_TimePicker).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        // WaitAsync lets the caller stop waiting when the token is canceled, while the committed
        // animation keeps running.
        return animationCompletionSource.Task.WaitAsync(token);
    }

    /// <summary>
    /// Each tick rewrites one channel and keeps the other three from the current color, so the four
    /// parallel animations don't overwrite each other. For example, going from red (1,0,0,1) to
    /// blue (0,0,1,1), at progress 0.5 red becomes 0.5 and blue becomes 0.5, giving (0.5,0,0.5,1).
    /// </summary>
    internal static Microsoft.Maui.Controls.Animation CreateRedTextColorAnimation(this global::Microsoft.Maui.Controls.TimePicker element, float targetRed)
    {
        void Callback(double v) => element.TextColor = element.TextColor.WithRed(v);
        return new Microsoft.Maui.Controls.Animation(Callback, element.TextColor.Red, targetRed);
    }

    internal static Microsoft.Maui.Controls.Animation CreateGreenTextColorAnimation(this global::Microsoft.Maui.Controls.TimePicker element, float targetGreen)
    {
        void Callback(double v) => element.TextColor = element.TextColor.WithGreen(v);
        return new Microsoft.Maui.Controls.Animation(Callback, element.TextColor.Green, targetGreen);
    }

    internal static Microsoft.Maui.Controls.Animation CreateBlueTextColorAnimation(this global::Microsoft.Maui.Controls.TimePicker element, float targetBlue)
    {
        void Callback(double v) => element.TextColor = element.TextColor.WithBlue(v);
        return new Microsoft.Maui.Controls.Animation(Callback, element.TextColor.Blue, targetBlue);
    }

    internal static Microsoft.Maui.Controls.Animation CreateAlphaTextColorAnimation(this global::Microsoft.Maui.Controls.TimePicker element, float targetAlpha)
    {
        // WithAlpha takes a float, so the double value is cast here, while the red, green and blue
        // callbacks pass v unchanged.
        void Callback(double v) => element.TextColor = element.TextColor.WithAlpha((float)v);
        return new Microsoft.Maui.Controls.Animation(Callback, element.TextColor.Alpha, targetAlpha);
    }
}

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "15.0.1.0")]
internal static partial class ColorAnimationExtensions_SearchBar
{
    /// <summary>
    /// Same flow as the TimePicker version: check cancellation and nulls, replace a null color with
    /// Transparent, commit four channel animations, then return a task that completes with true or
    /// false.
    /// </summary>
    public static global::System.Threading.Tasks.Task<bool> TextColorTo(
        this global::Microsoft.Maui.Controls.SearchBar element,
        global::Microsoft.Maui.Graphics.Color color,
        uint rate = 16,
        uint length = 250,
        global::Microsoft.Maui.Easing? easing = null,
        global::System.Threading.CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        global::System.ArgumentNullException.ThrowIfNull(element);
        global::System.ArgumentNullException.ThrowIfNull(color);

        if (element is not global::Microsoft.Maui.Controls.ITextStyle)
        {
            throw new global::System.ArgumentException($"Element must implement {nameof(global::Microsoft.Maui.Controls.ITextStyle)}", nameof(element));
        }

        var elementWithTextColor = (global::Microsoft.Maui.Controls.ITextStyle)element;

        global::Microsoft.Maui.Graphics.Color initialTextColor = elementWithTextColor.TextColor;
        if (initialTextColor is null)
        {
            elementWithTextColor.TextColor = initialTextColor = global::Microsoft.Maui.Graphics.Colors.Transparent;
        }

        var animationCompletionSource = new global::System.Threading.Tasks.TaskCompletionSource<bool>();

        try
        {
            var animation = new global::Microsoft.Maui.Controls.Animation();
            animation.Add(0d, 1d, CreateRedTextColorAnimation(element, color.Red));
            animation.Add(0d, 1d, CreateGreenTextColorAnimation(element, color.Green));
            animation.Add(0d, 1d, CreateBlueTextColorAnimation(element, color.Blue));
            animation.Add(0d, 1d, CreateAlphaTextColorAnimation(element, color.Alpha));
            animation.Commit(element, "TextColorTo", rate, length, easing, (d, b) => animationCompletionSource.SetResult(true));
        }
        catch (global::System.ArgumentException e)
        {
            global::System.Diagnostics.Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_SearchBar).FullName}: {e.Message}");
            animationCompletionSource.SetResult(false);
        }

        return animationCompletionSource.Task.WaitAsync(token);
    }

    internal static Microsoft.Maui.Controls.Animation CreateRedTextColorAnimation(this global::Microsoft.Maui.Controls.SearchBar element, float targetRed)
    {
        // Both the read and the write of TextColor go through an InputView cast, so the property
        // declared on InputView is the one animated.
        void Callback(double v) => ((Microsoft.Maui.Controls.InputView)element).TextColor = ((Microsoft.Maui.Controls.InputView)element).TextColor.WithRed(v);
        return new Microsoft.Maui.Controls.Animation(Callback, ((Microsoft.Maui.Controls.InputView)element).TextColor.Red, targetRed);
    }

    internal static Microsoft.Maui.Controls.Animation CreateGreenTextColorAnimation(this global::Microsoft.Maui.Controls.SearchBar element, float targetGreen)
    {
        void Callback(double v) => ((Microsoft.Maui.Controls.InputView)element).TextColor = ((Microsoft.Maui.Controls.InputView)element).TextColor.WithGreen(v);
        return new Microsoft.Maui.Controls.Animation(Callback, ((Microsoft.Maui.Controls.InputView)element).TextColor.Green, targetGreen);
    }

    internal static Microsoft.Maui.Controls.Animation CreateBlueTextColorAnimation(this global::Microsoft.Maui.Controls.SearchBar element, float targetBlue)
    {
        void Callback(double v) => ((Microsoft.Maui.Controls.InputView)element).TextColor = ((Microsoft.Maui.Controls.InputView)element).TextColor.WithBlue(v);
        return new Microsoft.Maui.Controls.Animation(Callback, ((Microsoft.Maui.Controls.InputView)element).TextColor.Blue, targetBlue);
    }

    internal static Microsoft.Maui.Controls.Animation CreateAlphaTextColorAnimation(this global::Microsoft.Maui.Controls.SearchBar element, float targetAlpha)
    {
        void Callback(double v) => ((Microsoft.Maui.Controls.InputView)element).TextColor = ((Microsoft.Maui.Controls.InputView)element).TextColor.WithAlpha((float)v);
        return new Microsoft.Maui.Controls.Animation(Callback, ((Microsoft.Maui.Controls.InputView)element).TextColor.Alpha, targetAlpha);
    }
}
