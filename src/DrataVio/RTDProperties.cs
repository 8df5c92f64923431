/*
 * Gives every caller one shared Properties view of ../conf/rtd.conf, found from the application
 * base directory and created on the first getInstance. set writes to the file at once, and
 * disposeInstance drops the cached view so the next getInstance reads the file again.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace DrataVio
{
	public class RTDProperties
	{
		private static RTDProperties instance = null;
		private readonly Properties prop;

		public static RTDProperties getInstance()
		{
			if (instance == null)
				instance = new RTDProperties();

			return instance;
		}

		public static void disposeInstance()
		{
			instance = null;
		}

		private RTDProperties()
		{
			string search_path = AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.RelativeSearchPath;
			string confPath = Path.GetFullPath(Path.Combine(search_path,"../conf/rtd.conf"));
			prop = new Properties(confPath);
		}

		public string get(string field)
		{
			return prop.get(field);
		}

		public void set(string key, Object value)
		{
			prop.set(key, value);
			prop.Save();
		}




	}
}
