using System;
using System.IO;
using System.Xml;
using Xunit;
using XmlMerger;

namespace XmlMerger.Tests
{
	public class BdpXmlMergeTests : IDisposable
	{
		private readonly string dir = Directory.CreateTempSubdirectory("bdpxmlmerge").FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private string Write(string name, string xml)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, xml);
			return path;
		}

		// Runs the program's entry point as a user would start it and returns what it printed.
		private static string Run(params string[] args)
		{
			TextWriter saved = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				typeof(BdpXmlMerger).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(saved);
			}
			return output.ToString().Trim();
		}

		[Fact]
		public void FewerThanThreeArgumentsPrintsUsageAndWritesNothing()
		{
			string old = Write("old.xml", "<providers><provider connectionStringType=\"A, Version=1.0\" /></providers>");
			Assert.Equal("Syntax: BdpXMLMerge [OldXmlFile] [NewXmlFile] [MergedXmlFile]", Run(old, old));
			Assert.Single(Directory.GetFiles(dir));
		}

		[Fact]
		public void RefusalsPrintTheirMessageAndWriteNoMergedFile()
		{
			string good = Write("good.xml", "<providers><provider connectionStringType=\"A, Version=1.0\" /></providers>");
			string broken = Write("broken.xml", "<providers><provider></providers>");
			string noVersion = Write("noversion.xml", "<providers><provider connectionStringType=\"A, Culture=neutral\" /></providers>");
			string missing = Path.Combine(dir, "missing.xml");
			string merged = Path.Combine(dir, "merged.xml");

			Assert.Equal(missing + " not found", Run(missing, good, merged));
			Assert.Equal(missing + " not found", Run(good, missing, merged));
			Assert.Equal(Assert.Throws<XmlException>(() => new XmlDocument().Load(broken)).Message, Run(broken, good, merged));
			Assert.Equal("Unable to find Assembly Version in " + noVersion, Run(good, noVersion, merged));
			Assert.False(File.Exists(merged));
		}
	}
}
