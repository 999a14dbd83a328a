using System.Windows.Forms;


namespace O365Comm.Connectors
{
	/// <summary>
	/// Controller classes provide information and/or controls that users can
	/// interact with in the UI.
	/// </summary>
	public class Controller
	{
		/// <summary>
		/// Holds no state; a new instance carries no setup.
		/// </summary>
		public Controller()
		{
		}


	}

}
