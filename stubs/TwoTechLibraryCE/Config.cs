// Stand-in for TwoTechLibraryCE.AppDoc.Config, the outside library's reader of XML config files
// such as <configuration><appSettings><add key="OSFile" value="NK.BIN"/></appSettings></configuration>.
namespace TwoTechLibraryCE.AppDoc
{
	using System.IO;
	using System.Xml;

	public class Config
	{
		private XmlDocument doc = new XmlDocument();

		public Config(string File)
		{
			using (Stream s = System.IO.File.OpenRead(File))
				doc.Load(s);
		}

		/// <summary>The value of Key in Section, or null where the key is absent.</summary>
		public object GetValue(string Section, string Key)
		{
			foreach (XmlNode node in doc.SelectNodes("/configuration/" + Section + "/add"))
				if (node.Attributes["key"] != null && node.Attributes["key"].Value == Key)
					return node.Attributes["value"] == null ? null : node.Attributes["value"].Value;
			return null;
		}
	}
}
