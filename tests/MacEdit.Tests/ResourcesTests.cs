/*
 * Builds a MainForm and checks the values it loads when constructed: every pair of the four item
 * styles differs in font or colour, the units combo lists the seven unit shortcuts in enum order,
 * and two description format strings fill in their arguments.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	public class ResourcesTests
	{
		[Fact]
		public void MainFormReadsItsResources()
		{
			using (MainForm Form = new MainForm())
			{
				string[] Styles = { "ValidItem", "ValidInvisItem", "InvalidItem", "VirtualItem" };
				for (int i = 0; i < 4; i++)
					for (int j = i + 1; j < 4; j++)
						Assert.False(FormDriver.Get<Font>(Form, "m_fnt" + Styles[i]).Equals(FormDriver.Get<Font>(Form, "m_fnt" + Styles[j]))
									 && FormDriver.Get<Color>(Form, "m_clr" + Styles[i]) == FormDriver.Get<Color>(Form, "m_clr" + Styles[j]));

				ComboBox Units = FormDriver.Get<ComboBox>(Form, "ParamUnitsCombo");
				Assert.Equal(7, Units.Items.Count);
				for (int i = 0; i < 7; i++)
					Assert.Equal(CParameter.GetUnitShortCut((EUnitType)i), Units.Items[i]);

				Assert.Equal("Point P1", String.Format(MacEditConst.GetString("_DescriptionPoint"), "P1"));
				// The value 2.5, passed as the second argument, must appear in the formatted text.
				Assert.Contains("2.5", String.Format(MacEditConst.GetString("_DescriptionVirtualSeg"), 1.0, 2.5, 3.0, 4.0));
			}
		}
	}
}
