/*
 * Exercises the merge program end to end: each test writes XML inputs into its own temporary
 * directory, starts the assembly's entry point with file paths, and checks what it printed and
 * what merged file it produced. xUnit builds a fresh instance per test and calls Dispose
 * afterwards, so each directory and its files live for one test only. Success is recognised by
 * empty console output, while refusals must print one message and leave no merged file behind.
 */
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
			// Console.Out is global, so it is restored in finally; otherwise a throwing run would
			// leave later output going into a discarded writer.
			TextWriter saved = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// The argument array is wrapped in an object array so it reaches the entry point
				// as its single string[] parameter instead of being spread as separate arguments.
				typeof(BdpXmlMerger).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(saved);
			}
			// Trim drops the line ending the program's message ends with, so assertions compare
			// only its text.
			return output.ToString().Trim();
		}

		[Fact]
		public void FewerThanThreeArgumentsPrintsUsageAndWritesNothing()
		{
			string old = Write("old.xml", "<providers><provider connectionStringType=\"A, Version=1.0\" /></providers>");
			Assert.Equal("Syntax: BdpXMLMerge [OldXmlFile] [NewXmlFile] [MergedXmlFile]", Run(old, old));
			// Only old.xml is left in the directory, which proves no output file was created.
			Assert.Single(Directory.GetFiles(dir));
		}

		[Fact]
		public void ProviderFileTakesTheNewVersionWhole()
		{
			string oldXml = "<providers>"
				+ "<provider name=\"One\" connectionStringType=\"Sample.One.Conn, Sample.One, Version=1.0.0.0, Culture=neutral\" />"
				+ "<provider name=\"Two\" connectionStringType=\"Sample.Two.Conn,Sample.Two,Version=1.0\" />"
				+ "<provider name=\"Three\" connectionStringType=\"Sample.Three.Conn, Sample.Three\" />"
				+ "</providers>";
			string old = Write("old.xml", oldXml);
			string newer = Write("new.xml", "<providers><provider connectionStringType=\"Sample.One.Conn, Sample.One, Version=10.2.0.0, Culture=neutral\" /></providers>");
			string merged = Path.Combine(dir, "merged.xml");

			Assert.Equal("", Run(old, newer, merged));
			XmlDocument doc = new XmlDocument();
			doc.Load(merged);
			XmlNodeList providers = doc.DocumentElement.ChildNodes;
			Assert.Equal("Sample.One.Conn, Sample.One, Version=10.2.0.0, Culture=neutral", providers[0].Attributes["connectionStringType"].Value);
			Assert.Equal("Sample.Two.Conn,Sample.Two,Version=10.2.0.0", providers[1].Attributes["connectionStringType"].Value);
			// An entry with no version part passes through unchanged.
			Assert.Equal("Sample.Three.Conn, Sample.Three", providers[2].Attributes["connectionStringType"].Value);
			// Merging must leave the old input file untouched.
			Assert.Equal(oldXml, File.ReadAllText(old));
		}

		[Fact]
		public void ConnectionFileTakesTheNewVersionAndAddsMissingTypes()
		{
			const string Xsi = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
			string old = Write("old.xml", "<connections " + Xsi + ">"
				+ "<BdpConnectionString xsi:type=\"A\"><Assembly>Sample.A,Version=1.0.0.0,Culture=neutral</Assembly></BdpConnectionString>"
				+ "</connections>");
			string newer = Write("new.xml", "<connections " + Xsi + ">"
				+ "<BdpConnectionString xsi:type=\"A\"><Assembly>Sample.A,Version=2.0.0.0,Culture=neutral</Assembly></BdpConnectionString>"
				+ "<BdpConnectionString xsi:type=\"B\"><Assembly>Sample.B,Version=2.0.0.0</Assembly><Database>b.db</Database></BdpConnectionString>"
				+ "</connections>");
			string merged = Path.Combine(dir, "merged.xml");

			Assert.Equal("", Run(old, newer, merged));
			XmlDocument doc = new XmlDocument();
			doc.Load(merged);
			XmlNodeList entries = doc.DocumentElement.ChildNodes;
			// Two entries means A was updated in place rather than appended a second time, and B
			// was added once.
			Assert.Equal(2, entries.Count);
			Assert.Equal("A", entries[0].Attributes["xsi:type"].Value);
			Assert.Equal("Sample.A,Version=2.0.0.0,Culture=neutral", entries[0]["Assembly"].InnerText);
			Assert.Equal("B", entries[1].Attributes["xsi:type"].Value);
			Assert.Equal("Sample.B,Version=2.0.0.0", entries[1]["Assembly"].InnerText);
			// The added type B keeps its other children, such as Database, not just Assembly.
			Assert.Equal("b.db", entries[1]["Database"].InnerText);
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
			// The expected text is taken from XmlDocument's own exception for the same file, so
			// the program must print that parser message unchanged.
			Assert.Equal(Assert.Throws<XmlException>(() => new XmlDocument().Load(broken)).Message, Run(broken, good, merged));
			Assert.Equal("Unable to find Assembly Version in " + noVersion, Run(good, noVersion, merged));
			// All four refused runs share this path, so one check covers them all.
			Assert.False(File.Exists(merged));
		}
	}
}
