// Stand-in for the host's formula values and engine: the engine hands the formula on to NCalc.
using System;
using Newtonsoft.Json;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating
{
    public class ExpressionValue
    {
        public string Expression { get; set; }

        [JsonIgnore]
        public bool ExpressionIsNullOrWhiteSpace => string.IsNullOrWhiteSpace(Expression);
    }
}

namespace SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon
{
    public class NCalcEngineBase
    {
        /// <summary>
        /// Evaluates the formula; a formula that fails throws. The context names the caller.
        /// </summary>
        public object ParseValue(ExpressionValue expression, Func<string> context)
        {
            return new NCalc.Expression(expression.Expression).Evaluate();
        }
    }
}
