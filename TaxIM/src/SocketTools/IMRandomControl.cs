namespace TaxIM.SocketTools
{
	using System;
	using TaxIM.Tools;

	public class IMRandomControl
	{
		private static string _username = "";
		private static IMRandomControl intance;

		private IMRandomControl()
		{
		}

		/// <summary>
		/// True only after getIntance has created the instance and while UserName is still empty.
		/// </summary>
		public static bool CanControl()
		{
			bool flag = false;
			if ((intance != null) && _username.Equals(""))
			{
				flag = true;
			}
			else
			{
				flag = false;
			}
			return flag;
		}

		/// <summary>
		/// Clears the shared state, so the next getIntance builds a new instance.
		/// </summary>
		public void Dispose()
		{
			_username = "";
			intance = null;
		}

		public string UserName
		{
			get
			{
				return _username;
			}
		}

		public static IMRandomControl getIntance
		{
			get
			{
				if (intance == null)
				{
					intance = new IMRandomControl();
				}
				return intance;
			}
		}
	}
}
