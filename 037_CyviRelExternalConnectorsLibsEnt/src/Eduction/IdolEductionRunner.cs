using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SolviVio.Configuration.Logging;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Eduction
{
	/// <summary>
	/// IDOL Eduction command wrapper for getting its extraction report.
	/// </summary>
	/// <remarks>
	/// Performs all the needed process queries required to find required sub
	/// entities using IDOL eduction via the command line call using already
	/// compiled grammar files.
	/// </remarks>
	public class IdolEductionRunner
	{
		/// Timeout in seconds for the language analyzer tool.
		private readonly uint timeoutInSeconds;

		/// Default confidence value for matches.
		private readonly double defaultConfidence;

		/// Entity source name.
		private readonly string entitySourceName;

		/// <summary>
		/// Get or set a command-line path to grammar info extractor tool.
		/// </summary>
		public string ResolvedGrammarInfoExtractorToolPath { get; set; }

		/// <summary>
		/// Constructor, initializing class level variables.
		/// </summary>
		/// <param name="timeoutInSeconds">Analyzer timeout in seconds</param>
		/// <param name="defaultConfidence">Default confidence for matches.</param>
		/// <param name="entitySourceName">Entity source name.</param>
		public IdolEductionRunner(uint timeoutInSeconds, double defaultConfidence = 0, string entitySourceName = "")
		{
			// Zero means "unset" and falls back to 10 seconds.
			this.timeoutInSeconds = (timeoutInSeconds == 0 ? 10 : timeoutInSeconds);
			this.defaultConfidence = defaultConfidence;
			this.entitySourceName = entitySourceName;
		}

		/// <summary>
		///    Get a string result bigger than meta attributes and their words
		///    that the IDOL eduction can find from a file. If there is no need to
		///    control the amount of tangible chars, `tangibleCharsList` should
		///    be null or empty.
		/// 
		/// Returns a map from an XML containing the extracted matches.
		/// </summary>
		/// <param name="configuration">Configuration conatining grammar files to search entities from.</param>
		/// <param name="tangibleCharsList">List of characters allowed in sub piece alias analysis.</param>
		/// <param name="plaintext">Content to analyse.</param>
		/// <param name="parentLoggingContext">The parent logging context.</param>
		/// <returns>Dictionary of found entities combined and keyed with entity name.</returns>
		public ConcurrentDictionary<string, List<EntityAnnotation>> GetIdolResultUsingGrammars(
			IdolEductionInvocationConfiguration configuration,
			string tangibleCharsList,
			string plaintext,
			ILoggingContext parentLoggingContext = null)
		{
			string grammarFiles = string.Join(",", configuration.GrammarFiles.Select(g => Path.GetFileName(g)));
			string entities = string.Join(",", configuration.Entities);
			ConcurrentDictionary<string, List<EntityAnnotation>> allMatches = new ConcurrentDictionary<string, List<EntityAnnotation>>();

			var xml = "";
			string command = "";
			// Overwritten with the file's bytes below, which is what the match offsets refer to,
			// since the file may hold a BOM that the plaintext lacks.
			byte[] table = Encoding.UTF8.GetBytes(plaintext);
			int amountOfBytesToSkip = 0;

			string tempFile = "";
			string configFile = "";

			try
			{
				tempFile = Path.GetTempFileName();
				File.WriteAllText(tempFile, plaintext, Encoding.UTF8);

				// Here's a nasty "bug", but it's just probably the way IDOL
				// Eduction wants it. The file is read in so that the BOM is
				// bypassed and the rest is transformed to UTF-8. All debug
				// logging up to here works with UTF-8. Modify the skipping if
				// needed:
				table = File.ReadAllBytes(tempFile);

				// Skip BOM if there's one:
				if (table[0] == 0xef && table[1] == 0xbb && table[2] == 0xbf)
					amountOfBytesToSkip = 3;

				// Create a temp config file for eduction
				configFile = Path.GetTempFileName();
				string newline = Environment.NewLine;
				File.WriteAllText(configFile, $"[Eduction]" + newline);
				File.AppendAllText(configFile, $"ResourceFiles={grammarFiles}" + newline);
				int ec = 0;
				foreach (string e in configuration.Entities)
				{
					// Entity indices start at 0 and pair each entity with its own numbered field
					// name in the settings file.
					File.AppendAllText(configFile, $"Entity{ec}={e}" + newline);
					File.AppendAllText(configFile, $"EntityField{ec}=FIELD{ec}" + newline);
					ec++;
				}
				// The setting is left out entirely when no characters are given, so the tool uses
				// its own default.
				if (!string.IsNullOrEmpty(tangibleCharsList))
					File.AppendAllText(configFile, $"TangibleCharacters={tangibleCharsList}" + newline);

				/*
				 * e      - Use the Eduction command
				 * -l     - use one big file as the resource
				 * -i     - file to read
				 * -c     - config data
				 */
				command = $"e -q -l edklib.kgt -i \"{tempFile}\"  -c \"{configFile}\" ";
				// The grammar and entity lists are passed only as info text for the timeout log
				// message.
				xml = ExecuteShellCommand(ResolvedGrammarInfoExtractorToolPath, command, grammarFiles + ":" + entities, parentLoggingContext);
			}
			catch (Exception ex)
			{
				parentLoggingContext?.Error(ex, $"Error when trying to execute language analyzer");
			}
			finally
			{
				if (File.Exists(tempFile))
					File.Delete(tempFile);
				if (File.Exists(configFile))
					File.Delete(configFile);
			}

			// An empty output covers a failed run, a timeout and a tool that wrote nothing.
			if (string.IsNullOrEmpty(xml))
				return allMatches;

			var cleanedupXml = ExtractXml(xml);

			var xmlDocument = new XmlDocument();
			try
			{
				xmlDocument.LoadXml(cleanedupXml);
			}
			catch (Exception e)
			{
				StringBuilder builder = new StringBuilder("Error: Creating XML report from IDOL failed. Perhaps there was a bad parameter for IDOL Eduction which is the root cause?")
					.AppendLine("Tried to execute IDOL Eduction as follows:")
					.AppendLine(ResolvedGrammarInfoExtractorToolPath + " " + command)
					.AppendLine("IDOL output:")
					.AppendLine(xml)
					.AppendLine("XML exception:")
					.AppendLine(e.ToString());

				parentLoggingContext?.Error($"{builder.ToString()}");
				return allMatches;
			}

			var documentAnalysis = xmlDocument.DocumentElement.SelectSingleNode("/MATCHLIST/DOCUMENT");

			// Character length of the skipped BOM bytes, so positions count from the start of the
			// plaintext rather than the file.
			var offsetToSkip = amountOfBytesToSkip > 0 ? Encoding.UTF8.GetString(table, 0, amountOfBytesToSkip).Length : 0;

			foreach (XmlNode node in xmlDocument.GetElementsByTagName("MATCH"))
			{
				var entityName = node.Attributes["EntityName"].InnerText;

				var normalizedText = node.SelectSingleNode("NORMALIZED_TEXT").InnerText;
				var originalTextNode = node.SelectSingleNode("ORIGINAL_TEXT");
				var originalText = originalTextNode != null ? originalTextNode.InnerText : normalizedText;

				var offsetInBytes = int.Parse(node.Attributes["Offset"].InnerText);
				// The tool reports byte offsets into the UTF-8 file, so decoding the bytes before
				// the match gives its character position; the BOM's character is then subtracted.
				// E.g. "é" (2 bytes) before a match at byte offset 5 with a BOM gives 4 chars
				// minus 1 = 3.
				var offsetInUtf8Chars = Encoding.UTF8.GetString(table, 0, offsetInBytes).Length - offsetToSkip;

				// The end position uses the original text length when present, so it spans the
				// text as written in the document rather than its normalized form.
				var annotation = new EntityAnnotation(normalizedText, entityName, entitySourceName, offsetInUtf8Chars, offsetInUtf8Chars + originalText.Length, defaultConfidence);
				annotation.Occurrences[0].Text = originalText;

				// The first match of an entity type creates its list; matches keep document order
				// within each type.
				if (!allMatches.ContainsKey(entityName))
				{
					allMatches[entityName] = new List<EntityAnnotation>();
				}

				allMatches[entityName].Add(annotation);
			}

			return allMatches;
		}

		/// <summary>
		/// Execute command line process and return a result.
		/// </summary>
		/// <param name="cmdPath">Command.</param>
		/// <param name="arguments">Command arguments.</param>
		/// <param name="info">Extra info string to be returned on error.</param>
		/// <param name="parentLoggingContext">Logging context.</param>
		/// <returns>Shell output.</returns>
		private string ExecuteShellCommand(string cmdPath, string arguments, string info, ILoggingContext parentLoggingContext = null)
		{
			string output = "";
			using (Process process = new Process())
			{
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.Arguments = arguments;
				process.StartInfo.FileName = cmdPath;
				process.StartInfo.WorkingDirectory = Path.GetDirectoryName(cmdPath);
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.StandardOutputEncoding = Encoding.UTF8;

				// Lines are appended as they arrive; a null Data at end of stream still adds one
				// trailing newline.
				process.OutputDataReceived += delegate (object sender, DataReceivedEventArgs args)
				{
					output += args.Data + Environment.NewLine;
				};
				process.Start();
				process.BeginOutputReadLine();

				// The timeout is in milliseconds here; the constructor keeps it non-zero, so a
				// zero timeout never means an immediate cancel.
				if (!process.WaitForExit((int)this.timeoutInSeconds * 1000))
				{
					string message = string.Format("Grammar file rule processing ({0}) did not finish in time. Cancelling it after {1}s.", info, timeoutInSeconds);
					parentLoggingContext?.Warn($"{message}");
					try
					{
						process.Kill();
					}
					catch (Exception e)
					{
						parentLoggingContext?.Error(e, $"Problems with killing the grammar tool process");
					}
					finally
					{
						// Partial output from a killed process is discarded so that a truncated
						// report is never parsed.
						output = "";
					}
				}
				else
				{
					// Make sure that the output reader has finished as well:
					process.WaitForExit();
					if (process.ExitCode != 0)
						parentLoggingContext?.Error($"Grammar file rule process exited with code: {process.ExitCode}");
				}
			}

			return output;
		}

		/// <summary>
		/// Extract XML from a stream. Only the document node is needed afterwards. Trim off redundant parts.
		/// </summary>
		/// <param name="data">Stream with data.</param>
		/// <returns>XML containing data.</returns>
		private string ExtractXml(string data)
		{
			bool collect = false;
			string xml = "";

			using (StringReader reader = new StringReader(data))
			{
				string line = String.Empty;
				do
				{
					line = reader.ReadLine();
					if (!string.IsNullOrWhiteSpace(line))
					{
						// Everything before the XML declaration is dropped as tool chatter;
						// collecting stops after the closing MATCHLIST line, so any trailing
						// output is ignored.
						if (line.ToLowerInvariant().StartsWith("<?xml version="))
						{
							collect = true;
						}
						if (collect)
						{
							xml += line;
						}
						// Only an exact, untrimmed closing tag line ends collection.
						if (line.Equals("</MATCHLIST>"))
						{
							collect = false;
						}
					}
				} while (line != null);
			}
			return xml;
		}
	}
}
