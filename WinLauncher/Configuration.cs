/*
 * Reads option values from an XML file into a string dictionary. Each attribute's key is its chain
 * of element names and its own name, joined with dots. SetDefaults seeds the dictionary, and Load
 * then overwrites matching keys. The parsed values are copied only after the whole file has been
 * read, so a failed read leaves Options unchanged and shows the error in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace WinLauncher
{

	class Configuration
	{
		public readonly string FileName;
		public readonly Dictionary<string,string> Options;

		public Configuration (string filename)
		{
			FileName = filename;
			Options = new Dictionary<string,string>();			
		}

		public void SetDefaults(Dictionary<string,string> defaults)
		{
			foreach ( string key in defaults.Keys)
				Options[key] = defaults[key];
		}


		public bool Load()
		{
			bool ok = false;
			Dictionary<string,string> hash = new Dictionary<string, string>();
			try 
			{
				using (XmlReader reader = XmlReader.Create (FileName))
				{
					// Parse the file and collect each attribute under its element path.
					List<string> parents = new List<string>();
					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:	  
							// Trim the path back to this element's depth before adding it, so
							// sibling elements replace each other; for example, <a><b x="1"/></a>
							// yields the key "a.b.x".
							parents.RemoveRange(reader.Depth, parents.Count - reader.Depth);						
							parents.Add (reader.Name);						
							if (reader.HasAttributes && reader.MoveToFirstAttribute()) {							
								do {
									string key = string.Join(".", parents) + "." + reader.Name;
									hash [key] = reader.Value;
								} while (reader.MoveToNextAttribute ());
							}											 
							break;  
							case XmlNodeType.Whitespace:							
							break;
						}							 							
					}
				}
				foreach (string key in hash.Keys)
					Options[key] = hash[key];
				ok = true;
			}
			catch (Exception e)
			{
				MessageBox.Show (e.Message);
			}
			return ok;
		}
		
	}
}
