/*
 * Command-line entry point: takes old, new and merged file paths, opens the merger, picks node and
 * attribute names by the detected layout, and writes the merged file.
 */
using System;
namespace XmlMerger
{
	class Program
	{
		public const string ProviderConst = "provider";
		public const string ConnectionStringType = "connectionStringType";
		public const string bdpConnectionString = "bdpConnectionString";
		public const string AssemblyConst = "Assembly";

		[STAThread]
		static void Main(string[] args)
		{
			// With fewer than three arguments only the usage line is printed and no file is read.
			if (args.Length < 3)
			   Console.WriteLine("Syntax: BdpXMLMerge [OldXmlFile] [NewXmlFile] [MergedXmlFile]");
			else
			{
				string errmessage;
				BdpXmlMerger aMerger = new BdpXmlMerger(args[0],args[1]);
			    if (!aMerger.Open(out errmessage))
				   Console.WriteLine(errmessage);
			    else
			    {
				    try
				    {
				        if (aMerger.FileType == BdpXmlFileTypes.dataSourceFile)
						    aMerger.ChangeDataSourceVersions(ProviderConst,ConnectionStringType,args[2]);
				        else
							aMerger.ChangeDataSourceVersions(bdpConnectionString,AssemblyConst,args[2]);
				    }
				    finally
				    {
					    // Close runs even when the merge throws, since Open succeeded and both
					    // readers exist.
					    aMerger.Close();
				    }
			    }
			}
		}
	}
}
