/*
 * Event data carrying a trace text and its category, both fixed at construction.
 */
using System.Diagnostics;

namespace Fenvovo.ClientAce.BrowseControls
{
	/// <summary>
	/// Summary description for TraceEventArgs.
	/// </summary>
	public class TraceEventArgs : System.EventArgs
	{
		private readonly string category;
		private readonly string text;

		/// <summary>
		/// Without a category the text is filed under "Warning", the name of TraceLevel.Warning.
		/// </summary>
		internal TraceEventArgs(string traceText)
		{
			category = TraceLevel.Warning.ToString();
			text = traceText;
		}

		internal TraceEventArgs(string traceText, string traceCategory)
		{
			category = traceCategory;
			text = traceText;
		}

		public string Category
		{
			get
			{
				return category;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
		}
	}
}
