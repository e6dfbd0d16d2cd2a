using Microsoft.Maui.Controls;
using System.Runtime.CompilerServices;

namespace Microsoft.Maui.Controls.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.BindingSourceGen, Version=10.0.0.0, Culture=neutral, PublicKeyToken=null", "10.0.0.0")]
    internal static class GeneratedBindingInterceptors
    {
        private static bool ShouldUseSetter(BindingMode mode, BindableProperty bindableProperty)
        {
            return mode == BindingMode.OneWayToSource ||
                   mode == BindingMode.TwoWay ||
                   (mode == BindingMode.Default &&
                       (bindableProperty.DefaultBindingMode == BindingMode.OneWayToSource ||
                        bindableProperty.DefaultBindingMode == BindingMode.TwoWay));
        }

        private static bool ShouldUseSetter(BindingMode mode)
        {
            return mode == BindingMode.OneWayToSource ||
                   mode == BindingMode.TwoWay ||
                   mode == BindingMode.Default;
        }
    }
}
