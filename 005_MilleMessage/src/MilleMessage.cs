using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;
using Elvetia.Millewin.Contract;
using System.Collections.Generic;
using System.Windows.Forms;
using Eu.Teltaza.MilleCommons.Beans;

namespace MilleMessage
{
	public partial class MilleMessage : System.Windows.Forms.Form
	{
		/// <summary>
		/// The millewin data manager
		/// </summary>
		IMillewin _dataManager;

		/// <summary>
		/// Separator between action class name and parameters, used during execution
		/// </summary>
		const char IMMEDIATE_ACTION_NAME_SEPARATOR = '=';

		/// <summary>
		/// Separator between action parameters, used during execution
		/// </summary>
		const char IMMEDIATE_ACTION_VALUES_SEPARATOR = '§';

		/// <summary>
		/// Separator between action class name and parameters during saving the message
		/// </summary>
		public const string ENQUEUED_ACTION_NAME_SEPARATOR = " -> ";

		/// <summary>
		/// Separator between action parameters during saving the message
		/// </summary>
		public const string ENQUEUED_ACTION_VALUES_SEPARATOR = "§";

		#region Private Message Display Variables
		/// <summary>
		/// Maximum form height, detected during the drawing
		/// </summary>
		int _MaxHeight = 0;
		/// <summary>
		/// Layout sizes in pixels, the unit Windows Forms uses for control bounds. This one is the
		/// horizontal space set aside for the icon.
		/// </summary>
		const int ICON_WIDTH = 80;
		const int LEFT_PADDING = 40;
		const int CONTROL_SPACING = 10;


		/// <summary>
		/// A margin to take into account when calculating the automatic scrolling width
		/// </summary>
		const int AUTO_SCROLL_MARGIN_WIDTH = 20;
		#endregion Private Message Display Variables

		/// <summary>
		/// A label to preview the message icon
		/// </summary>
		Label icoControl = null;

		#region Wizard variables

		/// <summary>
		/// A new form starts in the waiting state.
		/// </summary>
		bool _waitForFirstClick = true;

        /// <summary>
        /// The value repeats the constant's name. Renaming the constant leaves this text unchanged.
        /// </summary>
        const string WZD_DONTEXEC_EMPTY = "WZD_DONTEXEC_EMPTY";

        /// <summary>
        /// The value repeats the constant's name. Renaming the constant leaves this text unchanged.
        /// </summary>
        const string WZD_DONTEXEC_FALSE = "WZD_DONTEXEC_FALSE";

        /// <summary>
        /// The value repeats the constant's name. Renaming the constant leaves this text unchanged.
        /// </summary>
        const string WZD_DONTEXEC_EMPTY_CRED = "WZD_DONTEXEC_EMPTY_CRED";

        /// <summary>
        /// Stores wizard actions
        /// </summary>
        Dictionary<string, string> _wizardEnqueuedActions;


        /// <summary>
        /// Stores wizard reports
        /// </summary>
        Dictionary<string, KeyValuePair<string, string>> _wizardEnqueuedReports = null;

		/// <summary>
		/// Stores the page index
		/// </summary>
		int _pageIndex;
		/// <summary>
		/// Stores the pages number
		/// </summary>
		int _pageCount;

		#endregion

		#region Sample (uninitialized at build time) contross

		/// <summary>
		/// The SAMPLE_ controls are kept apart from the panels and buttons below, which the form
		/// uses directly.
		/// </summary>
		private System.Windows.Forms.Label SAMPLE_lblIcon;
		private System.Windows.Forms.Panel pnlOkButton;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Panel pnlWizardButtons;
		private System.Windows.Forms.Button btnPrevious;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Panel pnlCustomButtons;
		private System.Windows.Forms.Panel pnlBody;
		private System.Windows.Forms.Label SAMPLE_label_2;
		private System.Windows.Forms.PictureBox SAMPLE_pictureBox;
		private System.Windows.Forms.Label SAMPLE_label_1;
        private System.Windows.Forms.Panel pnlHideThisMessage;
        private System.Windows.Forms.CheckBox chkHideThisMessage;

        #endregion
    }

}
