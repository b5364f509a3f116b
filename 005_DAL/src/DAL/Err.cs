/*
 * Keeps the latest error text in one static string, which DBHelper methods overwrite when they
 * catch exceptions.
 */
namespace CyriFen
{
	/// <summary>
	/// Err 的摘要说明。
	/// </summary>
	public class Err
	{
		private static string ErrStr="";


		public static string ErrString
		{
			get
			{
				return ErrStr.ToString();
			}
			set
			{
				ErrStr=value;
			}
		}

		public Err()
		{
		}
	}
}
