namespace TaxIM.SocketTools
{
	using System;
	using TaxIM.Tools;

	public class IMRandomControl
	{
		private static string _username = "";
		private static IMRandomControl instance;

		private IMRandomControl()
		{
		}

		/// <summary>
		/// True only after getInstance has created the instance and while UserName is still empty.
		/// </summary>
		public static bool CanControl()
		{
			return (instance != null) && _username.Equals("");
		}

		/// <summary>
		/// Clears the shared state, so the next getInstance builds a new instance.
		/// </summary>
		public void Dispose()
		{
			_username = "";
			instance = null;
		}

		public string UserName
		{
			get
			{
				return _username;
			}
		}

		public static IMRandomControl getInstance
		{
			get
			{
				if (instance == null)
				{
					instance = new IMRandomControl();
				}
				return instance;
			}
		}
	}
}
