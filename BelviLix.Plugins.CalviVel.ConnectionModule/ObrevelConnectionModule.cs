/*
 * Lets a user pick an axial fan in a web application shown by an external executable, then turns
 * the files that application leaves in a per-session temp folder into a Fan.
 * StartInsertFanOperation builds the query string from the duct data, clears and recreates the
 * session folder, runs the executable and blocks until it exits. GetFanFromFile then reads the
 * .xml and .qmd files from that folder. It validates them, deserializes the fan, embeds the
 * geometry model as Base64 and rewrites product codes and, when magiVersion is nonzero, the
 * variant properties. StartImportAirDeviceOperation runs the same file processing on the folder of
 * a given path. pluginPlatform is only set by the insert call, so an import made before any insert
 * encodes the model with a null platform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using BelviLix.Plugins.Application.ConnectionModule;
using BelviLix.Plugins.Application.Ventilation;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Extensions;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Schemas.Xml;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.QPD;

namespace BelviLix.Plugins.CalviVel.ConnectionModule
{
	public class ObrevelConnectionModule : VentilationConnectionModule
	{
		private readonly string webControlPath;
		private readonly CustomerData customerData;
		/// <summary>
		/// Any nonzero value turns on the item number and accessory rewriting in GetFanFromFile;
		/// the default 0 skips it.
		/// </summary>
		private readonly int magiVersion;
		/// <summary>
		/// Written at the start of every StartInsertFanOperation and read by
		/// GetBase64EncodedGeometryModel; stays null until the first insert.
		/// </summary>
		private string pluginPlatform;

		public ObrevelConnectionModule(CustomerData customerData, string webControlPath, int magiVersion = 0)
		{
			this.webControlPath = webControlPath;
			this.customerData = customerData;
			this.magiVersion = magiVersion;
		}

		/// <summary>
		/// Every exception is caught and shown in a message box, so callers only ever see a Fan or
		/// null.
		/// </summary>
		public override Fan StartInsertFanOperation(string pluginPlatform, Version pluginVersion, string applicationName, ConnectionMode connMode, FanDuctData ductData, AirDeviceVariant existingVariant = null)
		{
			try
			{
				this.pluginPlatform = pluginPlatform;

				if (!File.Exists(webControlPath))
					throw new Exception("Cannot find plugin dialog which opens web application.");

				// The same URL string is passed to the executable as its download address.
				var airDeviceFile = customerData.XMLDownloadUrl + customerData.SessionGuid + ".mah";
				var tempFolder = Utils.GetApplicationTempPath(customerData.ApplicationName);
				// The full download URL is appended to the session folder. Only
				// Path.GetDirectoryName of this string is used afterwards, to clear, create and scan
				// the folder.
				tempFolder = $"{tempFolder}{customerData.SessionGuid}\\{airDeviceFile}";

				// convert original data to url parameters
				var urlParams = GetUrlParameters(pluginPlatform, pluginVersion, connMode, ductData, existingVariant);
				// GetUrlParameters returns text that starts with "?", so it is appended to the
				// base URL directly.
				var webApplicationUrl = customerData.WebApplicationUrl + urlParams;

				if (Directory.Exists(Path.GetDirectoryName(tempFolder)))
				{
					try
					{
						// might be locked?
						Directory.Delete(Path.GetDirectoryName(tempFolder), true);
					}
					catch (Exception)
					{
						// not much we can do, exception we don't care
					}
				}
				// GetDirectoryName can return null, so an empty string is used in its place.
				Directory.CreateDirectory(Path.GetDirectoryName(tempFolder) ?? string.Empty);

				// "Continue" is passed to the executable only when ServerInvokes is false;
				// otherwise the argument is empty.
				var continueExceptionValue = customerData.ServerInvokes ? string.Empty : "Continue";
				var startInfo = new ProcessStartInfo
				{
					CreateNoWindow = false,
					UseShellExecute = false,
					FileName = webControlPath,
					WindowStyle = ProcessWindowStyle.Hidden,
					Arguments = "run \"" +
								webApplicationUrl +
								"\" \"" +
								customerData.ApplicationName + " - " + customerData.PluginAppVersion.ToStringType(".", 1) +
								"\" \"" +
								continueExceptionValue +
								"\" \"" +
								airDeviceFile +
								"\" \"" +
								tempFolder +
								"\" \"" +
								customerData.Customer +
								"\""
				};

				using (var exeProcess = Process.Start(startInfo))
				{
					// Polls every 500 ms, so the calling thread waits until the user closes the
					// web window.
					while (exeProcess != null && !exeProcess.HasExited)
					{
						Thread.Sleep(500);
					}

					// Exit code 0 ends the operation with no fan. Any other code, or a null
					// process, goes on to read the session folder.
					if (exeProcess != null && exeProcess.ExitCode == 0)
						return null;
				}

				return GetFanFromFile(tempFolder);
			}
			catch (Exception e)
			{
				MessageBox.Show("Axial fan insert failed. " + Environment.NewLine + e.Message,
					customerData.ApplicationName,
					MessageBoxButton.OK,
					MessageBoxImage.Hand);
			}

			return null;
		}

		public override AirDevice StartImportAirDeviceOperation(string filePath)
		{
			return GetFanFromFile(filePath);
		}

		public override AirDevice StartInsertOperation(Version pluginVersion, string applicationName, int operation)
		{
			return null;
		}

		/// <summary>
		/// The checks run in a fixed order: XML present, root is "fan", model present, schema
		/// valid. The first that fails throws with its own message.
		/// </summary>
		private Fan GetFanFromFile(string filePath)
		{
			var xmlFilePath = string.Empty;
			var modelPath = string.Empty;

			// When several files share an extension, the last one enumerated is the one kept.
			foreach (var file in Directory.GetFiles(Path.GetDirectoryName(filePath) ?? string.Empty))
			{
				if (file.ToLower().EndsWith(".xml")) xmlFilePath = file;
				else if (file.ToLower().EndsWith(".qmd")) modelPath = file;
			}

			string productXml;
			if (!string.IsNullOrEmpty(xmlFilePath) && File.Exists(xmlFilePath))
			{
				productXml = File.ReadAllText(xmlFilePath, Encoding.GetEncoding(1252));
			}
			else
			{
				throw new Exception("The plugin did not receive technical data from the web application.");
			}

			if (!ContainsFan(xmlFilePath))
			{
				throw new Exception("The selected product is not a fan." + Environment.NewLine + "Please verify that the fan is selected.");
			}

			// A missing .qmd file leaves modelPath empty, and File.Exists("") is false, so this
			// also throws.
			if (!File.Exists(modelPath))
			{
				throw new Exception("The plugin did not receive geometry model from the web application.");
			}

			string validationMessage;
			if (!ValidateFanXml(productXml, out validationMessage))
			{
				throw new Exception("Product data is not valid: " + Environment.NewLine + validationMessage);
			}

			// Deserialization runs only after the schema check has passed.
			var fan = XmlSerializeUtils.DeserializeObject<Fan>(productXml);
			fan.GeometryModelBase64Encoded = GetBase64EncodedGeometryModel(modelPath);
			string familyProductCode = CreateIndividualFamilyProductCode(fan);

			// All product codes of the fan are replaced by the single family code.
			fan.ProductCodes.ForEach(p => p.Value = familyProductCode);
			fan.DeviceType = GetDeviceType(xmlFilePath);

			fan.AddAllVariants = true;
			fan.OriginalData = productXml;

			if (magiVersion != 0)
			{
				foreach (var variant in fan.Variants)
				{
					List<String> accessoryStrings = new List<String>();
					// Matches the first property whose Item contains "SYS Item Number", ignoring
					// case.
					var itemNumberProperty = variant.AdditionalProperties.Find(p => p.Item.ToUpper().Contains("SYS Item Number".ToUpper()));
					if (itemNumberProperty != null)
					{
						// An Item starting with "SYS" loses its first four characters, so "SYS
						// Item Number" becomes "Item Number". When several variants have this
						// property, the last one sets FanDescription.
						itemNumberProperty.Item =  itemNumberProperty.Item.StartsWith("SYS") ? itemNumberProperty.Item.Substring(4) : itemNumberProperty.Item;
						fan.FanDescription = itemNumberProperty.Item + " : " + itemNumberProperty.Value;
						variant.AdditionalProperties.Remove(itemNumberProperty);

						var additionalPropertyInfo = variant.AdditionalProperties.Find(p => p.Item.ToUpper().Contains("SYS Accessories".ToUpper()));
						if (additionalPropertyInfo != null)
						{
							string tempString = string.Empty;
							// The separator is the two characters backslash and "n", not a newline
							// character.
							string[] accessoryArray = additionalPropertyInfo.Value.Split(new string[] { "\\n" }, StringSplitOptions.None);
							string infoItem = string.Empty;

							for (int i = 0; i < accessoryArray.Length; i++)
							{

								string[] accessoryParts = accessoryArray[i].Split(new string[] { "_" }, StringSplitOptions.None);
								string newString = string.Empty;
								string carryOver = string.Empty;

								// Each "_" part is appended, then the accumulated text is cut at
								// its first space. For "AB x_CD y" this gives "AB", then "AB_",
								// then "AB_CD".
								for (int ix = 0; ix < accessoryParts.Length; ix++)
								{
									newString = newString + accessoryParts[ix];

									if (newString.Contains(" "))
									{
										newString = newString.Substring(0, newString.IndexOf(" ", StringComparison.Ordinal));
									}
									if (ix < accessoryParts.Length - 1)
									{
										newString = newString + "_" ;
									}

								}
								// Empty entries, such as the one after a trailing separator, are
								// not added.
								if ((i > 0) && (newString.Length > 0))
								{
									tempString = tempString + ", " + newString;
									carryOver = ", " + newString;
								}
								// The first entry gets no leading comma. carryOver holds only the
								// text this entry added, so it can be moved to the next line.
								if ((i == 0) && (newString.Length > 0))
								{
									tempString = tempString + newString;
									carryOver = newString;
								}

								// infoItem is empty here, so the limit is 60 characters. For
								// example, 55 accumulated characters plus ", ABCDEFGH" make 65, so
								// the first 55 are emitted as a line and ", ABCDEFGH" starts the
								// next one.
								if (tempString.Length > 60 - (infoItem?.Length ?? 0))
								{
									var temp = tempString.Substring(0, tempString.Length - carryOver.Length);
									if (temp.StartsWith(", ")) temp = temp.Substring(2);
									accessoryStrings.Add(temp);
									tempString = carryOver;
								}

							}
							
							// Whatever text remains after the loop becomes the last line, without
							// its leading ", ".
							if (!string.IsNullOrEmpty(tempString))
							{
								if (tempString.StartsWith(", ")) tempString = tempString.Substring(2);
								accessoryStrings.Add(tempString);

							}


							int lineNumber = 1;
							foreach (var accessoryString in accessoryStrings)
							{
								// Only the first four lines become properties, each with an empty
								// Item and a new GUID; further lines are dropped.
								if (lineNumber <= 4)
								{
									variant.AdditionalProperties.Add(new KeyValueItem()
									{
										Guid = Guid.NewGuid().ToString(),
										Item = infoItem,
										Shared = true,
										Value = accessoryString,
										Visible = true
									});
								}
								lineNumber++;
							}

							// After the original accessories property is removed, the "SYS" prefix
							// is stripped from every remaining Item name.
							variant.AdditionalProperties.Remove(additionalPropertyInfo);
							variant.AdditionalProperties.ForEach(p => p.Item =  p.Item.StartsWith("SYS") ? p.Item.Substring(4) : p.Item);
						}
					}
				}
			}

			// Every fan loaded here gets this fixed symbol ID, with the 2D filename and series ID
			// cleared.
			fan.SymbolId = "MCX1160GEN_02_002";
			fan.Symbol2dRfaFilename = string.Empty;
			fan.SymbolSeriesId = string.Empty;

			return fan;
		}

		/// <summary>
		/// D1 is the diameter for duct types 1 and 4 and the width otherwise; D2 is the height for
		/// types 2 and 3 and "0" otherwise. Air flow and the absolute pressure drop use
		/// Math.Round's default midpoint-to-even rounding, so 123.6 gives "124" and -2.5 gives "2".
		/// </summary>
		private string GetUrlParameters(string platform, Version pluginVersion, ConnectionMode connMode, FanDuctData data, AirDeviceVariant existingVariant)
		{
			var m = connMode == ConnectionMode.New ? "new" : "open";
			var D1 = data.DuctType == 1 || data.DuctType == 4 ? data.DiameterMm.ToString(CultureInfo.InvariantCulture) : data.WidthMm.ToString(CultureInfo.InvariantCulture);
			var D2 = data.DuctType == 2 || data.DuctType == 3 ? data.HeightMm.ToString(CultureInfo.InvariantCulture) : "0";
			var cid = string.Format("{0}{1}", platform, pluginVersion);
			var urlParams = "?cadLogin=true&unittype=axialfan&M=" + m +
							"&airflow=" + Math.Round(data.AirFlowLs).ToString(CultureInfo.InvariantCulture) +
							"&pressuredrop=" + Math.Round(Math.Abs(data.Pressuredrop_Pa)).ToString(CultureInfo.InvariantCulture) +
							"&D1=" + D1 +
							"&D2=" + D2 +
							string.Format("&SID={0}&CID={1}", customerData.SessionGuid, cid);

			// Open mode needs the existing variant. Its "ProjectID" and "FanID" properties become
			// PID and AID, escaped, and are empty when the property is missing.
			if (connMode == ConnectionMode.Open)
			{
				if (existingVariant == null)
					throw new Exception("Cannot get data for product variant that should be updated.");

				var projectId = existingVariant.AdditionalProperties.FirstOrDefault(x => x.Item == "ProjectID")?.Value;
				var fanId = existingVariant.AdditionalProperties.FirstOrDefault(x => x.Item == "FanID")?.Value;

				urlParams += "&PID=" + Uri.EscapeDataString(projectId ?? string.Empty) + "&AID=" + Uri.EscapeDataString(fanId ?? string.Empty);
			}
			return urlParams;
		}

		/// <summary>
		/// Keeps the text before the first "-", appends a space plus everything from the first "+"
		/// (when "+" is not at position 0), then truncates to 60 characters. For example,
		/// "ABC-12+XY" becomes "ABC +XY". A code without "-" makes Substring throw.
		/// </summary>
		private string CreateIndividualFamilyProductCode(Fan fan)
		{
			var selectCode = fan.GetSelectedVariantProductCodeAll();

			int firstIndex = selectCode.IndexOf("-", StringComparison.InvariantCulture);
			selectCode = selectCode.Substring(0, firstIndex);

			int plusIndex = fan.GetSelectedVariantProductCodeAll().IndexOf("+", StringComparison.InvariantCulture);

			if (plusIndex > 0)
			{
				selectCode = selectCode + " " + fan.GetSelectedVariantProductCodeAll().Substring(plusIndex);
			}
               
			if (selectCode.Length > 60)
				selectCode = selectCode.Substring(0, 60);

			return selectCode;
		}

		/// <summary>
		/// Compares the root element name to "fan", ignoring case. Any load or parse error returns
		/// false, which leads to the "not a fan" exception.
		/// </summary>
		private bool ContainsFan(string xmlFilePath)
		{
			try
			{
				var xRoot = XDocument.Load(xmlFilePath).Root;
				return xRoot?.Name.ToString().ToLower() == "fan";
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns null when the root has no "device_type" child.
		/// </summary>
		private string GetDeviceType(string xmlFilePath)
		{
			var xRoot = XDocument.Load(xmlFilePath).Root;
			var deviceTypeElement = xRoot?.Element("device_type");
			return deviceTypeElement?.Value;
		}

		private string GetBase64EncodedGeometryModel(string modelPath)
		{
			var memStream = new MemoryStream();
			using (var sourceStream = File.OpenRead(modelPath))
			{
				// Copy source file from disc to memory.
				sourceStream.CopyTo(memStream);
			}

			// The stream is rewound so the converter reads from the first byte.
			memStream.Position = 0;

			// Encode the model to Base64 string.
			return new QPDManager(pluginPlatform).ConvertToBase64(memStream);
		}

		private bool ValidateFanXml(string productXml, out string message)
		{
			message = string.Empty;

			var validator = new ProductXmlSchemaValidator();

			// The validator writes any failure text into message through the ref parameter.
			return validator.ValidateWithEmbeddedSchemas(productXml, ref message);
		}
	}
}
