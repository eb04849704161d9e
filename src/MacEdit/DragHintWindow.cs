using System;
using System.Windows.Forms;

namespace MacEdit
{
	public class DragHintWindow : Form
	{
	}
}
