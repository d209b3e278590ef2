/*
 * Static repairs on a parsed data XML document. Each returns true only if it changed something, so
 * the caller can decide whether to save. They collapse repeated backslashes in relativePath, strip
 * everything up to a resource directory from paths containing a colon, and delete asset items
 * whose name has no extension.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.Export;

internal static class XmlDataProcessor
{
	public static bool NormalizePathsInDocument(XDocument document)
	{
		var isFixed = false;
		foreach (var item in document.Descendants("item"))
		{
			var relativePathAttribute = item.Attribute("relativePath");
			if (relativePathAttribute == null)
			{
				continue;
			}

			var originalRelativePath = relativePathAttribute.Value;
			// Any run of two or more backslashes becomes a single one.
			var normalizedRelativePath = Regex.Replace(originalRelativePath, @"\\\\+", @"\");
			if (normalizedRelativePath == originalRelativePath)
			{
				continue;
			}

			relativePathAttribute.Value = normalizedRelativePath;
			isFixed = true;
		}

		return isFixed;
	}

	public static bool RemoveInvalidAssetItems(XDocument document)
	{
		var isFixed = false;
		foreach (var item in document.Descendants("item")
			         .Where(item => IsInvalidAssetItem(item))
			         .ToList())
		{
			item.Remove();
			isFixed = true;
		}

		return isFixed;
	}

	private static bool IsInvalidAssetItem(XElement item)
	{
		if (item.Parent?.Name.LocalName != "items" || item.Parent?.Parent?.Name.LocalName != "Assets")
		{
			return false;
		}

		var nameAttr = item.Attribute("name");
		return nameAttr != null && !Path.HasExtension(nameAttr.Value);
	}

	public static bool FixAbsolutePaths(XContainer xmlDocument, string resourceDirectoryPath)
	{
		var isFixed = false;

		foreach (var item in xmlDocument.Descendants("item"))
		{
			var relativePathAttribute = item.Attribute("relativePath");
			if (relativePathAttribute is not { Value: { } originalPath } || !originalPath.Contains(':'))
			{
				continue;
			}

			var resourceDirectoryIndex =
				originalPath.IndexOf(resourceDirectoryPath, StringComparison.Ordinal);
			if (resourceDirectoryIndex == -1)
			{
				System.Console.WriteLine($"Incorrect directory structure format: {originalPath}");
			}
			else
			{
				// Cuts up to the end of the first exact, case-sensitive match:
				// C:\exp\Assets\img\a.png with Assets gives \img\a.png, and the trim then leaves
				// img\a.png.
				relativePathAttribute.Value = originalPath
					[(resourceDirectoryIndex + resourceDirectoryPath.Length)..] // Trim
					.TrimStart('\\');
				isFixed = true;
			}
		}

		return isFixed;
	}
}
