using System;
using System.Windows.Forms;

namespace Halo2Map
{
	public class Program
	{
		/// <summary>
		/// Starts the main form; a map path given as the first argument is opened at once.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			MainForm form = new MainForm();
			if(args.Length > 0)
				form.openMap(args[0]);
			Application.Run(form);
		}
	}
}
