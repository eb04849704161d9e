/*
 * Exercises the expressions page through its handlers: parameters and expressions are added by
 * filling editors and calling click and key handlers, dialogs are answered with OK and their
 * captions collected, so a refusal is checked by its message. The tests cover adding, renaming,
 * moving, saving, loading and deleting, recomputation of dependent expressions, and the name
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	public class ExpressionsPageTests
	{
		static T Get<T>(MainForm F, string sName)
		{
			return FormDriver.Get<T>(F, sName);
		}

		static void Click(MainForm F, string sHandler)
		{
			FormDriver.Call(F, sHandler, null, EventArgs.Empty);
		}

		// The page's list selects items only while it is shown
		static void ShowExpressionsPage(MainForm F)
		{
			Get<TabControl>(F, "MainTabCtrl").SelectedTab = Get<TabPage>(F, "ExpressionsPage");
		}

		/// <summary>
		/// Clearing the selection makes Add use the typed name; the unit combo is indexed by
		/// EUnitType's value, so its items must follow the enum's order.
		/// </summary>
		static void AddParam(MainForm F, string sName, string sVal, EUnitType eUnit)
		{
			Get<ListView>(F, "ParamsView").SelectedItems.Clear();
			Get<TextBox>(F, "ParamNameEd").Text = sName;
			Get<TextBox>(F, "ParamDefValEd").Text = sVal;
			Get<ComboBox>(F, "ParamUnitsCombo").SelectedIndex = (int)eUnit;
			Click(F, "AddParamBtn_Click");
		}

		// With nothing selected, types a name and an expression and clicks Add; returns the captions of its dialogs
		static List<string> AddExpr(MainForm F, string sName, string sText)
		{
			Get<ListView>(F, "VarsView").SelectedItems.Clear();
			Get<TextBox>(F, "ExprNameEd").Text = sName;
			Get<TextBox>(F, "ExpressionEd").Text = sText;
			return FormDriver.Answering(DialogResult.OK, () => Click(F, "AddExprBtn_Click"));
		}

		// Types into an editor of the selected expression and presses Enter; returns the captions of its dialogs
		static List<string> Type(MainForm F, string sEd, string sText)
		{
			TextBox Ed = Get<TextBox>(F, sEd);

			Ed.Text = sText;
			return FormDriver.Answering(DialogResult.OK, () => FormDriver.Call(F, sEd + "_KeyPress", Ed, new KeyPressEventArgs('\r')));
		}

		static ListViewItem Item(MainForm F, string sName)
		{
			foreach (ListViewItem LVI in Get<ListView>(F, "VarsView").Items)
				if (LVI.Text == sName)
					return LVI;
			return null;
		}

		static void Select(MainForm F, string sName)
		{
			Get<ListView>(F, "VarsView").SelectedItems.Clear();
			Item(F, sName).Selected = true;
		}

		// The item shows its expression's value and the look of a valid (or an invalid) element
		static void AssertItem(MainForm F, string sName, bool bValid, double dValue)
		{
			ListViewItem LVI = Item(F, sName);
			CExpression Expr = LVI.Tag as CExpression;
			string sKind = bValid ? "Valid" : "Invalid";

			Assert.Equal(sName, Expr.m_sName);
			Assert.Equal(Expr.m_sExpr, LVI.SubItems[1].Text);
			Assert.Equal(bValid, Expr.m_eEvalStatus == EEvaluationStatus.Evaluated);
			Assert.Equal(Get<Color>(F, "m_clr" + sKind + "Item"), LVI.ForeColor);
			Assert.Equal(Get<Font>(F, "m_fnt" + sKind + "Item"), LVI.Font);
			if (bValid)
				Assert.Equal(dValue, Expr.m_dValue, 6);
		}

		static string[] Names(MainForm F)
		{
			List<string> L = new List<string>();
			foreach (ListViewItem LVI in Get<ListView>(F, "VarsView").Items)
				L.Add(LVI.Text);
			return L.ToArray();
		}

		// The last step marked the macro modified
		static void AssertModified(CEvaluator Eval)
		{
			Assert.True(Eval.m_bModified);
			Eval.m_bModified = false;
		}

		[Fact]
		public void BuildRenameMoveSaveLoadAndDeleteExpressions()
		{
			string sFile = Path.GetTempFileName();

			using (MainForm F = new MainForm())
			{
				CEvaluator Eval = Get<CEvaluator>(F, "m_MacEval");

				F.Show();
				AddParam(F, "W", "100", EUnitType.Milimeters);
				AddParam(F, "A", "30", EUnitType.Degrees);
				ShowExpressionsPage(F);
				Eval.m_bModified = false;

				// 100/2 + 4 = 54.
				Assert.Empty(AddExpr(F, "H", "W/2 + sqrt(16)"));
				AssertModified(Eval);
				// A length plus an angle is still added, as an invalid item, and the new item is
				// left selected with its text in the editor.
				Assert.Empty(AddExpr(F, "H2", "W + A"));
				AssertModified(Eval);
				AssertItem(F, "H", true, 54);
				AssertItem(F, "H2", false, 0);
				Assert.True(Item(F, "H2").Selected);
				Assert.Equal("W + A", Get<TextBox>(F, "ExpressionEd").Text);

				// A name another element has (case apart) is refused with its message
				Assert.Equal(new[] { MacEditConst.GetString("_ErrDuplicitElementName") }, Type(F, "ExprNameEd", "w"));
				// The refused rename leaves names and the modified flag untouched.
				Assert.Equal(new[] { "H", "H2" }, Names(F));
				Assert.False(Eval.m_bModified);

				// The renamed item keeps its place and stays invalid.
				Assert.Empty(Type(F, "ExprNameEd", "Diag"));
				AssertModified(Eval);
				Assert.Equal(new[] { "H", "Diag" }, Names(F));
				AssertItem(F, "Diag", false, 0);

				Click(F, "UpExprBtn_Click");
				AssertModified(Eval);
				Assert.Equal(new[] { "Diag", "H" }, Names(F));
				Click(F, "DownExprBtn_Click");
				AssertModified(Eval);
				Assert.Equal(new[] { "H", "Diag" }, Names(F));
				// Moved up again, so the saved order is Diag, H.
				Click(F, "UpExprBtn_Click");

				Eval.m_sFileName = sFile;
				Click(F, "SaveMenuItem_Click");
				Assert.False(Eval.m_bModified);
			}

			using (MainForm F = new MainForm())
			{
				CEvaluator Eval = Get<CEvaluator>(F, "m_MacEval");

				F.Show();
				Eval.Load(sFile, Get<CMacroDrawingContext>(F, "m_MDC"));
				ShowExpressionsPage(F);
				Click(F, "ExpressionsPage_Enter");
				Assert.Equal(new[] { "Diag", "H" }, Names(F));
				AssertItem(F, "Diag", false, 0);
				AssertItem(F, "H", true, 54);

				Select(F, "Diag");
				Click(F, "DeleteExprBtn_Click");
				AssertModified(Eval);
				Assert.Equal(new[] { "H" }, Names(F));
				// Deleting the first item selects the one that slid into its place.
				Assert.True(Item(F, "H").Selected);
				Click(F, "DeleteExprBtn_Click");
				Assert.Empty(Names(F));
			}
			File.Delete(sFile);
		}

		[Fact]
		public void DependentExpressionsFollowEditRenameDeleteAndCycle()
		{
			using (MainForm F = new MainForm())
			{
				F.Show();
				AddParam(F, "W", "100", EUnitType.Milimeters);
				ShowExpressionsPage(F);
				AddExpr(F, "H", "W/2");
				AddExpr(F, "H3", "H*2");
				// H is 50 and H3 twice that.
				AssertItem(F, "H3", true, 100);

				Select(F, "H");
				Type(F, "ExpressionEd", "W");
				// With H equal to W, H3 recomputes to 200; the syntax error below invalidates H3
				// along with H.
				AssertItem(F, "H3", true, 200);
				Type(F, "ExpressionEd", "W +");
				AssertItem(F, "H", false, 0);
				AssertItem(F, "H3", false, 0);
				Type(F, "ExpressionEd", "W");
				AssertItem(F, "H3", true, 200);

				// A dependent loses a renamed or deleted expression and finds a new one of that name
				Type(F, "ExprNameEd", "G");
				// H3 now names a missing element; renaming G back to H resolves it again.
				AssertItem(F, "H3", false, 0);
				Type(F, "ExprNameEd", "H");
				AssertItem(F, "H3", true, 200);
				Select(F, "H");
				Click(F, "DeleteExprBtn_Click");
				AssertItem(F, "H3", false, 0);
				AddExpr(F, "H", "1");
				// The new H of 1 is picked up: 1·2 = 2.
				AssertItem(F, "H3", true, 2);

				// A cycle leaves both invalid
				Type(F, "ExpressionEd", "H3");
				AssertItem(F, "H", false, 0);
				AssertItem(F, "H3", false, 0);
			}
		}

		[Fact]
		public void NameRulesOfAddAndRename()
		{
			using (MainForm F = new MainForm())
			{
				string sInvalid = MacEditConst.GetString("_ErrInvalidElementName");

				F.Show();
				ShowExpressionsPage(F);
				AddExpr(F, "H", "1");

				// A typed name taken already is refused and nothing is added
				Assert.Equal(new[] { MacEditConst.GetString("_ErrDuplicitElementName") }, AddExpr(F, "h", "2"));
				// h clashes with H regardless of case, so nothing is added.
				Assert.Equal(new[] { "H" }, Names(F));

				// With an item selected, Add makes a blank expression of a new name
				Select(F, "H");
				Click(F, "AddExprBtn_Click");
				// The generated name is X1 and its expression is empty.
				Assert.Equal(new[] { "H", "X1" }, Names(F));
				Assert.Equal("", (Item(F, "X1").Tag as CExpression).m_sExpr);

				// A name starting with a digit and an empty name are both refused as invalid.
				Assert.Equal(new[] { sInvalid }, Type(F, "ExprNameEd", "2x"));
				Assert.Equal(new[] { sInvalid }, Type(F, "ExprNameEd", ""));
				Assert.Equal(new[] { "H", "X1" }, Names(F));
			}
		}
	}
}
