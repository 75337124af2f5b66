// Stand-in for the host's WPF controls that the settings screen names: plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHub.Plugins.Styles
{
    public class SHButtonSecondary : Button
    {
    }
}

namespace SimHub.Plugins.OutputPlugins.Dash.WPFUI
{
    /// <summary>
    /// A text box for the formula's text. Each edit makes a new ExpressionValue, which the binding
    /// hands back to its source.
    /// </summary>
    public class FormulaPicker : TextBox
    {
        public static readonly DependencyProperty ExpressionValueProperty = DependencyProperty.Register(
            nameof(ExpressionValue), typeof(ExpressionValue), typeof(FormulaPicker),
            new PropertyMetadata(null, (picker, e) => ((FormulaPicker) picker).Text = ((ExpressionValue) e.NewValue)?.Expression));

        public ExpressionValue ExpressionValue
        {
            get => (ExpressionValue) GetValue(ExpressionValueProperty);
            set => SetValue(ExpressionValueProperty, value);
        }

        public NCalcEngineBase NCalcEngine { get; set; }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (ExpressionValue?.Expression != Text) ExpressionValue = new ExpressionValue { Expression = Text };
        }
    }
}
