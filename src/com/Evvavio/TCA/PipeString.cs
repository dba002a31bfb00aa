/*
 * Pairs a string with an Encoding in two public fields set by the constructor.
 */
using System.Text;

namespace com.Evvavio.TCA
{
	internal class PipeString
	{
		public string Data;
		public Encoding Encoding;

		public PipeString(string data, Encoding encoding)
		{
			Data = data;
			Encoding = encoding;
		}
	}
}
