using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	public class EvaluatorTests
	{
		[Fact]
		public void ParameterWithUnitEvaluates()
		{
			ListView Params = new ListView();
			CEvaluator Eval = new CEvaluator(Params, new ListView(), new ListView(), new ListView(), new ListView());
			CParameter W = new CParameter();
			W.m_sName = "W";
			W.m_eUnit = EUnitType.Meters;
			W.m_sDefVal = new CExpression("0.1");
			Params.Items.Add("W").Tag = W;
			Eval.RecalculateAll();
			Assert.Equal(EEvaluationStatus.Evaluated, W.m_eEvalStatus);
			Assert.Equal(100.0, W.m_dValue, 6);
		}
	}
}
