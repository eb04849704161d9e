/*
 * Tests the main window by calling its private handlers by name through FormDriver, as the
 * program's own controls would, and answering the dialogs they open with FormDriver.Answering. One
 * test edits the parameter list and its checks, one walks the File menu's Save As, New and Load
 * with their modified-macro prompts, and one runs the built program in a separate mono process on
 * s_sMacro. Each form test creates and shows its own MainForm and disposes it at the end. The
 * captions of the dialogs that appeared are compared in the order they were answered.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MacroEvaluator;
using Xunit;

namespace MacEdit.Tests
{
	// The main window as Program creates it: File menu, General and Parameters pages, command line.
	public class MainFormTests
	{
		/// <summary>
		/// The macro written to disk for the command-line test: parameters W (100 mm) and A (30°),
		/// P2 at x = W, and one flame-on segment S1 from P1 to P2.
		/// </summary>
		static readonly string s_sMacro =
			"<WRykRysMacro><General MacroName=\"Plate\"><Description>Test plate</Description></General>" +
			"<Parameters><Parameter Name=\"W\"><Unit>[mm]</Unit><DefaultValue>100</DefaultValue></Parameter>" +
			"<Parameter Name=\"A\"><Unit>[°]</Unit><DefaultValue>30</DefaultValue></Parameter></Parameters>" +
			"<Objects><Point Name=\"P1\" Placement=\"Coordinates\"><X>0</X><Y>0</Y></Point><Point Name=\"P2\" Placement=\"Coordinates\"><X>W</X><Y>0</Y></Point></Objects>" +
			"<Segments><Segment Name=\"S1\"><StartPoint>P1</StartPoint><EndPoint>P2</EndPoint><Flame>On</Flame></Segment></Segments>" +
			"<Ordering><Segment Name=\"S1\" /></Ordering></WRykRysMacro>";

		/// <summary>
		/// Sets the box text, then runs its Validating handler with a fresh CancelEventArgs, as
		/// leaving the box would; returns false when the handler refused the text by cancelling.
		/// </summary>
		static bool Validate(MainForm Form, string sHandler, Control Box, string sText)
		{
			CancelEventArgs CE = new CancelEventArgs();
			Box.Text = sText;
			FormDriver.Call(Form, sHandler, Box, CE);
			return !CE.Cancel;
		}

		[Fact]
		public void ParametersAreAddedEditedMovedAndDeleted()
		{
			using (MainForm Form = new MainForm())
			{
				Form.Show();
				FormDriver.Get<TabControl>(Form, "MainTabCtrl").SelectedIndex = 1;	// selection works on the shown page
				ListView View = FormDriver.Get<ListView>(Form, "ParamsView");
				TextBox NameEd = FormDriver.Get<TextBox>(Form, "ParamNameEd");
				TextBox DefValEd = FormDriver.Get<TextBox>(Form, "ParamDefValEd");
				ComboBox Units = FormDriver.Get<ComboBox>(Form, "ParamUnitsCombo");

				NameEd.Text = "W";
				DefValEd.Text = "0.1";
				Units.SelectedIndex = (int)EUnitType.Meters;
				FormDriver.Call(Form, "AddParamBtn_Click", null, EventArgs.Empty);
				FormDriver.Call(Form, "AddParamBtn_Click", null, EventArgs.Empty);	// with W selected: a new generated one
				// The second click made a new parameter with a generated name rather than a second
				// W.
				Assert.Equal(new[] { "W", "Param1" }, new[] { View.Items[0].Text, View.Items[1].Text });
				CParameter W = (CParameter)View.Items[0].Tag;
				// 0.1 entered with metres is held as 100, a thousandfold, while the unit column
				// still shows [m].
				Assert.Equal(100.0, W.m_dValue, 6);
				Assert.Equal("[m]", View.Items[0].SubItems[2].Text);

				// Param1 is selected: rename, value, unit
				Assert.True(Validate(Form, "ParamNameEd_Validating", NameEd, "H"));
				// With W at 100, the expression W/2 evaluates to 50 once millimetres are chosen.
				Assert.True(Validate(Form, "ParamDefValEd_Validating", DefValEd, "W/2"));
				Units.SelectedIndex = (int)EUnitType.Milimeters;
				CParameter H = (CParameter)View.Items[1].Tag;
				Assert.Equal("H", View.Items[1].Text);
				Assert.Equal(EEvaluationStatus.Evaluated, H.m_eEvalStatus);
				Assert.Equal(50.0, H.m_dValue, 6);
				// Kept so the invalid style can be told apart from it below.
				Font ValidFont = View.Items[1].Font;

				// a dimension mismatch shows the item in the invalid style; W's change reaches H
				Units.SelectedIndex = (int)EUnitType.Degrees;
				Assert.Equal(EEvaluationStatus.Error, H.m_eEvalStatus);
				Assert.NotEqual(ValidFont, View.Items[1].Font);

				// a bad or duplicate name is refused with its message, the name kept
				Assert.Equal(new[] { MacEditConst.GetString("_ErrInvalidElementName") },
					FormDriver.Answering(DialogResult.OK, () => Assert.False(Validate(Form, "ParamNameEd_Validating", NameEd, "2H"))).ToArray());
				// A lower-case w is refused as a duplicate of W, so names are compared without
				// regard to case.
				Assert.Equal(new[] { MacEditConst.GetString("_ErrDuplicitElementName") },
					FormDriver.Answering(DialogResult.OK, () => Assert.False(Validate(Form, "ParamNameEd_Validating", NameEd, "w"))).ToArray());
				Assert.Equal("H", H.m_sName);

				// H sits at index 1: Up moves it to 0 and Down returns it to 1, where Delete
				// removes it and leaves only W.
				FormDriver.Call(Form, "UpParamBtn_Click", null, EventArgs.Empty);
				Assert.Same(H, View.Items[0].Tag);
				FormDriver.Call(Form, "DownParamBtn_Click", null, EventArgs.Empty);
				Assert.Same(H, View.Items[1].Tag);
				FormDriver.Call(Form, "DeleteParamBtn_Click", null, EventArgs.Empty);
				Assert.Single(View.Items);
				Assert.True(FormDriver.Get<CEvaluator>(Form, "m_MacEval").m_bModified);
			}
		}

		[Fact]
		public void MacroIsSavedNewedAndLoadedThroughTheFileMenu()
		{
			// A GUID in the name keeps this file apart from any other run's file in the shared
			// temp folder.
			string sFile = Path.Combine(Path.GetTempPath(), "MainFormTest" + Guid.NewGuid().ToString("N") + ".wrm");
			using (MainForm Form = new MainForm())
			{
				Form.Show();
				FormDriver.Get<TabControl>(Form, "MainTabCtrl").SelectedIndex = 1;
				CEvaluator Eval = FormDriver.Get<CEvaluator>(Form, "m_MacEval");
				ListView View = FormDriver.Get<ListView>(Form, "ParamsView");
				TextBox MacroNameEd = FormDriver.Get<TextBox>(Form, "MacroNameEd");
				TextBox DescriptionEd = FormDriver.Get<TextBox>(Form, "DescriptionEd");

				MacroNameEd.Text = "Plate";
				DescriptionEd.Text = "Test plate";
				FormDriver.Call(Form, "AddParamBtn_Click", null, EventArgs.Empty);
				// The evaluator's file name is set before Save As; the Save As dialog is answered
				// OK through its accept button, and saving clears the modified flag.
				Eval.m_sFileName = sFile;
				Assert.Equal(new[] { "Save As" }, FormDriver.Answering(DialogResult.OK,
					() => FormDriver.Call(Form, "SaveAsMenuItem_Click", null, EventArgs.Empty)).ToArray());
				Assert.False(Eval.m_bModified);

				// modified: New asks; Cancel keeps the macro, No drops it
				FormDriver.Call(Form, "AddParamBtn_Click", null, EventArgs.Empty);
				Assert.Equal(new[] { MacEditConst.GetString("_WarnMacroModified") }, FormDriver.Answering(DialogResult.Cancel,
					() => FormDriver.Call(Form, "NewMenuItem_Click", null, EventArgs.Empty)).ToArray());
				Assert.Equal(2, View.Items.Count);
				// Yes, then Save As cancelled: asked again, and Cancel keeps the macro
				Eval.m_sFileName = "";
				Assert.Equal(new[] { MacEditConst.GetString("_WarnMacroModified"), "Save As", MacEditConst.GetString("_WarnMacroModified") },
					FormDriver.Answering(new[] { DialogResult.Yes, DialogResult.Cancel, DialogResult.Cancel },
					() => FormDriver.Call(Form, "NewMenuItem_Click", null, EventArgs.Empty)).ToArray());
				Assert.Equal(2, View.Items.Count);
				// No discards the changes: the list and the General page are cleared.
				FormDriver.Answering(DialogResult.No, () => FormDriver.Call(Form, "NewMenuItem_Click", null, EventArgs.Empty));
				Assert.Empty(View.Items);
				Assert.Equal("", MacroNameEd.Text);

				// a description typed and not yet left: Load asks first
				DescriptionEd.Text = "Typed";
				// Pre-set so that answering the Open dialog with OK loads the file saved above.
				FormDriver.Get<OpenFileDialog>(Form, "OpenMacroDlg").FileName = sFile;
				Assert.Equal(new[] { MacEditConst.GetString("_WarnMacroModified"), "Open" }, FormDriver.Answering(new[] { DialogResult.No, DialogResult.OK },
					() => FormDriver.Call(Form, "LoadMenuItem_Click", null, EventArgs.Empty)).ToArray());
				// The fields shown after Load are the ones from the saved file.
				Assert.Equal("Plate", MacroNameEd.Text);
				Assert.Equal("Test plate", DescriptionEd.Text);
				Assert.Equal("Param1", View.Items[0].Text);
				Assert.Equal(sFile, Eval.m_sFileName);
			}
			// Runs only after the form is disposed and every assertion has passed.
			File.Delete(sFile);
		}

		[Fact]
		public void CommandLineImportsValuesAndExportsTheParameterList()
		{
			string sDir = Path.Combine(Path.GetTempPath(), "MacEditCmdLine" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			File.WriteAllText(Path.Combine(sDir, "plate.wrm"), s_sMacro);
			File.WriteAllText(Path.Combine(sDir, "values.txt"), "W 250 \nNoSuchParam 1\n");	// a trailing blank too

			// Runs MacEdit.exe from the test output folder under mono, with the macro, -i for the
			// values file, -e for the parameter list and -g for the path file, all relative to the
			// temporary working directory.
			ProcessStartInfo PSI = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MacEdit.exe") + "\" plate.wrm -i values.txt -e list.txt -g path.bin");
			PSI.WorkingDirectory = sDir;
			PSI.UseShellExecute = false;
			// Waits up to 60 seconds; the assertion fails if the process is still running.
			using (Process P = Process.Start(PSI))
				Assert.True(P.WaitForExit(60000));

			string[] Lines = File.ReadAllLines(Path.Combine(sDir, "list.txt"));
			Assert.StartsWith("MacEdit parameter list for macro Plate [plate.wrm]", Lines[0]);
			Assert.Equal(new[] { "Parameter\tDefVal\tUnit", "W\t100\t[mm]", "A\t30\t[°]" }, new[] { Lines[2], Lines[3], Lines[4] });

			// -i values reach the burn path: S1 ends at X2 = W
			using (BinaryReader Rd = new BinaryReader(File.OpenRead(Path.Combine(sDir, "path.bin"))))
			{
				// Skips the first two doubles (16 bytes) and reads the third.
				Rd.BaseStream.Position = 2 * sizeof(double);
				Assert.Equal(250.0, Rd.ReadDouble(), 6);
			}
			// Deletes the folder and everything the run wrote into it.
			Directory.Delete(sDir, true);
		}
	}
}
