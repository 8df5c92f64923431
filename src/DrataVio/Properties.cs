using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace DrataVio
{
	/// <summary>
	/// Simple key=value store kept in memory and saved back to the file it was loaded from.
	/// </summary>
	public class Properties
	{
		private Dictionary<string, string> list;
		private string filename;

		/// <summary>
		/// The loadFromFile constructor allows us to specify
		/// a default properties object and file location. 
		/// </summary>
		/// <param name="file">File location.</param>
		public Properties(string file)
		{
			load(file);
		}

		public Properties(Dictionary<string, string> dict)
		{
			list = dict;
		}

		/// <summary>
		/// The get method works in essentially the same way
		/// as the getProperty method in a Properties class.
		/// </summary>
		/// <param name="field">Lookup string.</param>
		/// <param name="defValue">Used if no value is found in properties.</param>
		/// <returns>Found value.</returns>
		public string get(string field, string defValue)
		{
			// Uses defValue only when the key is absent; a stored empty string is returned as it
			// is.
			return (get(field) == null) ? (defValue) : (get(field));
		}

		/// <summary>
		/// Works like getProperty except returns
		/// null when lookup fails.
		/// </summary>
		/// <param name="field">Lookup string.</param>
		/// <returns>Found value.</returns>
		public string get(string field)
		{
			return (list.ContainsKey(field)) ? (list[field]) : null;
		}

		/// <summary>
		/// The set method lets us add new strings
		/// that are then stored in the RAM based
		/// set of properties.
		/// </summary>
		/// <param name="field">Lookup string.</param>
		/// <param name="value">New value.</param>
		public void set(string field, object value)
		{
			// value must not be null, because ToString is called on it.
			if (!list.ContainsKey(field))
				list.Add(field, value.ToString());
			else
				list[field] = value.ToString();
		}

		/// <summary>
		/// The load method operates as a properties loader.
		/// A Save method writes out file key=value pairs as well.
		/// </summary>
		/// <param name="filename">Specified file name.</param>
		private void load(string filename)
		{
			this.filename = filename;
			list = new Dictionary<string, string>();
			// A missing file gives an empty store, and Save later creates the file.
			if (File.Exists(filename))
				loadFromFile(filename);
			else
				Logger.Log("Cannot find file - "+filename);
		}

		private void loadFromFile(string file)
		{

			foreach (string strLine in File.ReadAllLines(file))
			{
				// skip empty lines, comment lines and lines without '='
				if (!string.IsNullOrEmpty(strLine) &&
				   !strLine.StartsWith(";") && !strLine.StartsWith("#") && !strLine.StartsWith("'")
						  && strLine.Contains("="))
				{
					// The split happens at the first '=', so values may contain '='; "a = b=c"
					// gives key "a" and value "b=c".
					int valueIndex = strLine.IndexOf('=');
					string key = strLine.Substring(0, valueIndex).Trim();
					string value = strLine.Substring(valueIndex + 1).Trim();
					if ((value.StartsWith("\"") && value.EndsWith("\"")) ||
						(value.StartsWith("'") && value.EndsWith("'")))
					{
						// One pair of matching surrounding quotes is removed; a lone quote
						// character matches both tests and ends up as an empty string.
						value = value.Substring(1, Math.Max(0, value.Length - 2));
					}

					try
					{
						// Duplicate keys throw here and are ignored, so the first occurrence in
						// the file wins.
						list.Add(key, value);
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Save is an instance method that writes the properties
		/// back out to a specified file.
		/// </summary>
		public void Save()
		{
			Save(this.filename);
		}

		/// <summary>
		/// Save is an instance method that writes the properties
		/// back out to the file passed to this method.
		/// </summary>
		/// <param name="filename">Specified file name.</param>
		public void Save(string filename)
		{
			this.filename = filename;
			// this sets it programmatically in case we want to automatically
			// set or gather the path and filename from another method.

			if (!File.Exists(filename))
				File.Create(filename).Close();

			// Rewrites the whole file; comments and original line order are not kept.
			StreamWriter sw = new StreamWriter(filename);

			foreach (string prop in list.Keys.ToArray())
				if (!string.IsNullOrWhiteSpace(list[prop]))
					sw.WriteLine(prop + "=" + list[prop]);

			sw.Close();
		}




	}
}
