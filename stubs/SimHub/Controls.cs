// Stand-in for the host's WPF controls that the settings screen names: plain WPF controls.
using System.Windows.Controls;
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
    /// A text box for the formula's text.
    /// </summary>
    public class FormulaPicker : TextBox
    {
        public NCalcEngineBase NCalcEngine { get; set; }
    }
}
