using System;
using System.ComponentModel;
using System.Windows.Forms;

using MacroEvaluator;

namespace MacEdit
{
	// TEMPORARY STUB: the ExpressionsPage handlers stand empty here until its issue writes them
	public partial class MainForm : Form
	{
		private void AddExprBtn_Click(object sender, EventArgs e)
		{
		}

		private void DeleteExprBtn_Click(object sender, EventArgs e)
		{
		}

		private void UpExprBtn_Click(object sender, EventArgs e)
		{
		}

		private void DownExprBtn_Click(object sender, EventArgs e)
		{
		}

		private void ExprNameEd_Validating(object sender, CancelEventArgs e)
		{
		}

		private void ExprNameEd_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void ExpressionEd_Validating(object sender, CancelEventArgs e)
		{
		}

		private void ExpressionEd_KeyPress(object sender, KeyPressEventArgs e)
		{
		}

	}
}
