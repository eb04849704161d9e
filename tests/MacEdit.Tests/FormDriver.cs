using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

// Mono's Windows Forms is not thread-safe: one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MacEdit.Tests
{
	// Drives MainForm as the program wires it: its controls and handlers are private,
	// so they are reached by name; message boxes are answered and their captions kept.
	static class FormDriver
	{
		/// <summary>
		/// Private and static members too, since the form's controls and handlers are private.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		public static T Get<T>(object Obj, string sName)
		{
			// Throws when the form has no field of that name, as GetField then returns null.
			return (T)Obj.GetType().GetField(sName, Any).GetValue(Obj);
		}

		public static object Call(object Obj, string sName, params object[] Args)
		{
			try
			{
				return Obj.GetType().GetMethod(sName, Any).Invoke(Obj, Args);
			}
			catch (TargetInvocationException ex)
			{
				// Rethrows the handler's own exception, so a failed assertion inside it reports as
				// itself.
				throw ex.InnerException;
			}
		}

		// Opens the macro file in a shown MainForm as the File menu's Load does, on the page named
		public static MainForm Open(string sFile, string sPage)
		{
			MainForm F = new MainForm();
			F.Show();
			Get<MacroEvaluator.CEvaluator>(F, "m_MacEval").Load(sFile, Get<MacroEvaluator.CMacroDrawingContext>(F, "m_MDC"));
			Call(F, "UpdateGeneralPageGUI");
			Call(F, "ResetGUI");
			Get<TabControl>(F, "MainTabCtrl").SelectTab(Get<TabPage>(F, sPage));
			Call(F, sPage + "_Enter", null, EventArgs.Empty);
			return F;
		}

		// Runs the action; every dialog it opens is answered with Res; returns the dialogs' captions.
		public static List<string> Answering(DialogResult Res, Action Act)
		{
			return Answering(new[] { Res }, Act);
		}

		// As above, the dialogs answered in turn, the last answer kept for any more
		public static List<string> Answering(DialogResult[] Answers, Action Act)
		{
			List<string> Captions = new List<string>();
			// Forms open before the action are never answered.
			List<Form> Before = new List<Form>();
			foreach (Form F in Application.OpenForms)
				Before.Add(F);
			// A Windows Forms timer ticks on the UI thread, and it keeps ticking while a modal
			// dialog runs its own message loop.
			Timer T = new Timer();
			T.Interval = 50;
			T.Tick += delegate
			{
				foreach (Form F in Application.OpenForms)
				{
					if (!Before.Contains(F) && F.Modal)
					{
						// With { Yes, Cancel }, the first dialog gets Yes and the second and any
						// later ones get Cancel.
						DialogResult Res = Answers[Math.Min(Captions.Count, Answers.Length - 1)];
						Captions.Add(F.Text);
						if (Res == DialogResult.OK && F.AcceptButton != null)
							F.AcceptButton.PerformClick();	// a file dialog: its Open / Save button
						else
						{
							F.DialogResult = Res;
							F.Close();
						}
						// One dialog per tick; a further one waits for the next tick.
						break;
					}
				}
			};
			T.Start();
			try
			{
				Act();
			}
			finally
			{
				// Stopped here so that it cannot answer a dialog opened after the action.
				T.Stop();
				T.Dispose();
			}
			return Captions;
		}
	}
}
