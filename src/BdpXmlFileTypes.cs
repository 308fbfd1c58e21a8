/*
 * Names the two XML layouts the merger tells apart by content.
 */
namespace XmlMerger
{
	public enum BdpXmlFileTypes
	{
		connectionFile = 0,
		dataSourceFile = 1
	}
}
