/*
 * Exception for a generated property that cannot reach its data; it always carries a fixed
 * message, and Message appends the XPath that was tried on a new line.
 */
using System;

namespace InfoPathHelpers.CodeGeneration
{
	public class PropertyAccessException : Exception
	{
		private const string MESSAGE = "Property could not be accessed, most likely the DataSource has been changed and the properties have not been generated";
		public PropertyAccessException()
			: base(MESSAGE) { }
		public PropertyAccessException(string xPath)
			: base(MESSAGE)
		{
			this.XPath = xPath;
		}

		public string XPath { get; private set; }

		public override string Message
		{
			get { return base.Message + "\r\nXPath: \"" + this.XPath + "\""; }
		}
	}
}
