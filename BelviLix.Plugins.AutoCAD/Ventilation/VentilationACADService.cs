/*
 * Places ventilation products (air terminals, climate beams, fan coils, flow dampers, silencers,
 * roof cowl packages) into the AutoCAD drawing through the BelviLix COM wrapper. It also reads
 * placed products back into AirDevice objects. Insertion stages product data in a temporary QPD
 * database, creates the part, lets the user jig it into place, and stores the serialized device in
 * an Xrecord on the part's handle. GetAirDevice later reads that Xrecord back, or rebuilds a
 * device from part attributes when there is none. Instance state ties the calls together:
 * qpdManager is the database opened by the last insert, and ProductToBeRemovedHandle remembers a
 * fan chosen for update so the next plain insert replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelviLix.Plugins.Application.Ventilation;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.AutoCAD.ACAD;
using BelviLix.Plugins.AutoCAD.Drainage;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Extensions;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Services;

namespace BelviLix.Plugins.AutoCAD.Ventilation
{
	using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
	using Utils = BelviLix.Plugins.Utils;

	public class VentilationACADService : VentilationService
	{
		/// <summary>
		/// Read only by HandleMcDatabaseProduct, which refuses to build a device while this is
		/// null.
		/// </summary>
		public VentilationConnectionModule ConnectionModule { get; set; }

		/// <summary>
		/// Process-wide BelviLix wrapper, taken from its singleton accessor in the constructor and
		/// used for every part query and creation below.
		/// </summary>
		private MagiComUtils magiCom;

		/// <summary>
		/// Set by SelectDuctFanForUpdate, consumed and cleared by RemovePart, and cleared by
		/// InsertDuctAccessory.
		/// </summary>
		private string ProductToBeRemovedHandle { get; set; }
		/// <summary>
		/// Replaced by CreateTempDatabase and by InsertAirDevicePackage, so DeleteTempDatabase and
		/// the package helpers work on whichever database the current insert opened.
		/// </summary>
		private QPDManager qpdManager;

		public VentilationACADService()
		{
			this.magiCom = MagiComUtils.GetMagiComUtilsInstance();
		}

		/// <summary>
		/// Maps the flag to a mode: true runs the dialog-driven part creation, false takes the
		/// command-line insert path through McCommandLineInsert.
		/// </summary>
		public override string InsertAirDevice(AirDevice airDevice, bool showInsertView, object viewConfig = null, List<BelviLixProjectSystem> preSelectedSystems = null, bool oneInstanceOnly = false)
		{
			var insertMode = showInsertView ? InsertMode.InsertForMcOnlyWithSystem : InsertMode.Insert;
			return InsertAirDevice(airDevice, insertMode, viewConfig, preSelectedSystems);
		}

		/// <summary>
		/// Returns the product code of what was placed, or null or empty when nothing was placed.
		/// Each branch first needs CreateTempDatabase to have staged the device's records, because
		/// the BelviLix add calls read airDevice.QpdTempFileName. Errors thrown anywhere are caught
		/// at the end and shown in a message box. The value returned is then whatever
		/// productCodeAll held, normally null.
		/// </summary>
		public override string InsertAirDevice(AirDevice airDevice, InsertMode insertMode, object viewConfig = null, List<BelviLixProjectSystem> preSelectedSystems = null)
		{
			string productCodeAll = null;
			try
			{
				CreateTempDatabase(ref airDevice);
				PlatformSettings settings = CustomerData.CustomerSpecificData.PlatformSettings;

				// With-system mode: the user confirms systems in a dialog, then the part is built
				// directly through COM calls, with one branch for each device type.
				if (insertMode == InsertMode.InsertForMcOnlyWithSystem)
				{
					bool insert = ShowInsertProductsView(airDevice, settings, preSelectedSystems, (InsertProductsViewConfig)viewConfig);
					if (insert == false)
					{
						// User cancelled product insertion.
						DeleteTempDatabase(airDevice);
						return productCodeAll;
					}

					string variantUserCode = airDevice.GetSelectedVariantUserCode();
					// The -1070 return code is the one shown to the user as a full product list.
					// Other return codes are not checked here.
					if (magiCom.AddDeviceToBelviLixProject(airDevice.QpdTempFileName, airDevice.Class, variantUserCode, airDevice.ID, null) == -1070)
					{
						MessageBox.Show("Failed to add the product. BelviLix project product list is full.", CustomerData.CustomerSpecificData.ApplicationName);
						return string.Empty;
					}

					AirDeviceVariant variant = airDevice.GetSelectedVariant();
					string handle = string.Empty;
					string updatedXData = string.Empty;
					AcadHandlesList allHandles = new AcadHandlesList();
					int productsCreated = 0;
					// Climate beam: created at the UCS origin raised by the variant offset, jigged
					// together with its package parts, then moved so its jigged X and Y keep their
					// values and Z returns to the offset.
					if (airDevice is ClimateBeam climateBeam)
					{
						Point3D position = ACADUtils.TransformByUCSNoInverse(new Point3D(0, 0, variant.Offset));
						ClimateBeamVariant climateBeamVariant = (ClimateBeamVariant)variant;

						Vector3D direction = ACADUtils.TransformByUCS(new Vector3D(1, 0, 0));
						Vector3D normal = new Vector3D(0, 0, 1);
						handle = magiCom.CreateClimateBeam(airDevice.Class, variantUserCode, airDevice.ID,
							airDevice.GetSelectedVariantId(), variant.SystemId, position, direction, normal,
							variant.AirFlow, climateBeamVariant.CoolingSystem != null ? climateBeamVariant.CoolingSystem.ID : "-1",
							climateBeamVariant.CoolingPower, climateBeamVariant.HeatingSystem != null ? climateBeamVariant.HeatingSystem.ID : "-1",
							climateBeamVariant.HeatingPower);

						if (string.IsNullOrEmpty(handle))
						{
							MessageBox.Show("Product creation failed.", CustomerData.CustomerSpecificData.ApplicationName);
							return string.Empty;
						}

						// The jig moves the whole package, so the head handle is added to the list
						// of its package parts.
						allHandles = magiCom.GetPackagePartList(handle);
						allHandles.Add(handle);

						// Jig result Retry is the placement-accepted value throughout this class.
						// Any other result erases the new parts and discards the temp database.
						if (JigglerUtils.Jigg(allHandles, position) != JigglerUtils.JigglingResult.Retry)
						{
							magiCom.ErasePart(allHandles);
							DeleteTempDatabase(airDevice);
							return productCodeAll;
						}

						updatedXData = XmlSerializeUtils.SerializeObject(climateBeam);

						// Example: if the jig leaves the beam at (5000, 3000, 0) and the offset is
						// 2700, the part is moved to (5000, 3000, 2700) with direction and normal
						// unchanged.
						position = magiCom.GetPartAttribute<Point3D>(handle, "/part/position/wcs");
						var newPos = new Point3D(position.X, position.Y, variant.Offset);
						magiCom.MovePart(new AcadHandlesList(handle), position, direction, normal, newPos, direction, normal);
					}
					else if (airDevice is FlowDamper flowDamper)
					{
						// The last object id is taken before the command runs, so
						// GetHandleOfInsertedProduct can scan only objects created after it.
						ObjectId lastObjId = ACADUtils.GetLastObjectId();
						Application.DocumentManager.MdiActiveDocument.Editor.Command("FLOWDAMPERX", airDevice.ID, variant.UserCode);
						handle = GetHandleOfInsertedProduct(lastObjId, airDevice, variant.UserCode);
						updatedXData = XmlSerializeUtils.SerializeObject(flowDamper);
					}
					else if (airDevice is Silencer silencer)
					{
						ObjectId lastObjId = ACADUtils.GetLastObjectId();
						Application.DocumentManager.MdiActiveDocument.Editor.Command("SILENCERX", airDevice.ID, variant.UserCode);
						handle = GetHandleOfInsertedProduct(lastObjId, airDevice, variant.UserCode);
						updatedXData = XmlSerializeUtils.SerializeObject(silencer);
					}
					else if (airDevice is FanCoil fanCoil)
					{
						// Fan coil: one part is created per loop pass. Every accepted jig (Retry)
						// stamps that copy's Xrecord and loops to make another. The first
						// non-Retry result erases the unplaced copy and returns. Because of this,
						// this branch never reaches the shared Xrecord write below.
						FanCoilVariant fanCoilVariant = fanCoil.GetSelectedVariant() as FanCoilVariant;
						if (fanCoilVariant == null)
						{
							throw new Exception("Incorrect fan coil variant.");
						}

						Point3D hangingPipeStartPointOffset = ACADUtils.TransformByUCSNoInverse(new Point3D(0, 0, fanCoilVariant.Offset));
						JigglerUtils.JigglingResult jigResult = JigglerUtils.JigglingResult.Retry;
						while (jigResult == JigglerUtils.JigglingResult.Retry)
						{
							// The supply system comes from cooling when the variant has a cooling
							// feature, otherwise from heating.
							string systemId = fanCoilVariant.HasCoolingFeature() ? fanCoilVariant.CoolingSupplySystem.ID : fanCoilVariant.HeatingSupplySystem.ID;

							// Fan coils does not have location and height, those are specified on creation time
							handle = magiCom.CreateFanCoil(fanCoil.Class, variantUserCode, fanCoil.ID,
								fanCoil.GetSelectedVariantId(), systemId, hangingPipeStartPointOffset,
								ACADUtils.TransformByUCS(new Vector3D(1, 0, 0)), new Vector3D(0, 0, 1),
								fanCoilVariant.CoolingSupplySystem == null ? "-1" : fanCoilVariant.CoolingSupplySystem.ID,
								fanCoilVariant.CoolingPower,
								fanCoilVariant.HeatingSupplySystem == null ? "-1" : fanCoilVariant.HeatingSupplySystem.ID,
								fanCoilVariant.HeatingPower, fanCoilVariant.AirFlow, fanCoilVariant.SystemId,
								"", "", "", "");

							if (handle == null)
							{
								throw new Exception("Fan coil product creation failed.");
							}

							allHandles = magiCom.GetPackagePartList(handle);
							allHandles.Add(handle);

							DrainageService drainageService = new DrainageService();
							// Drainage connectors are made for the new fan coil and added to the
							// same handle list, so they are packaged and jigged with it.
							List<string> handles = drainageService.CreateDrainageConnectors(handle, fanCoilVariant.DrainageSystemId, fanCoil.GetModelStream(),
								fanCoilVariant.GeometryModelParams, fanCoilVariant.Offset);
							if (handles != null && handles.Any())
							{
								foreach (string drainageHandle in handles)
								{
									allHandles.Add(drainageHandle);
								}
							}

							magiCom.CreateProductPackage(handle, allHandles, "All", "Show", "Main", "");

							jigResult = JigglerUtils.Jigg(allHandles, hangingPipeStartPointOffset, fanCoilVariant.Offset);

							if (jigResult == JigglerUtils.JigglingResult.Retry)
							{
								productsCreated += 1;
								XDataUtils.SetXrecord(handle, CustomerData.CustomerSpecificData.XRecordApplicationName,
									CustomerData.CustomerSpecificData.XRecordVariableName,
									XmlSerializeUtils.SerializeObject(fanCoil));
							}
							else
							{
								magiCom.ErasePart(allHandles);
								DeleteTempDatabase(airDevice);
								// A null result tells the caller that no fan coil copy was kept at
								// all. The variant's product code is returned when at least one
								// copy was placed.
								if (productsCreated == 0)
								{
									return null;
								}

								return fanCoilVariant.GetProductCodeAll();
							}
						}
					}
					else
					{
						// Some other type product
						Vector3D direction = ACADUtils.TransformByUCS(new Vector3D(1, 0, 0));
						Vector3D normal = new Vector3D(0, 0, 1);
						// The CL geometry parameter, when present, is passed as the last creation
						// argument.
						variant.GetGeometryModelParameterValue("CL", out short clType);
						Point3D position = ACADUtils.TransformByUCSNoInverse(new Point3D(0, 0, variant.Offset));

						handle = magiCom.CreateAirTerminalDevice(airDevice.Class, variantUserCode,
							airDevice.ID, airDevice.GetSelectedVariantId(),
							MagiDefines.GetTypeDefineByQPDClassName(airDevice.Class), variant.SystemId, position,
							direction, normal, variant.AirFlow, 90, clType);

						if (string.IsNullOrEmpty(handle))
						{
							MessageBox.Show("Product creation failed.", CustomerData.CustomerSpecificData.ApplicationName);
							return string.Empty;
						}

						// A 2D symbol is applied only when the device carries a symbol id.
						// Set2DSymbolForProduct checks this again itself.
						if (!string.IsNullOrEmpty(airDevice.SymbolId))
						{
							Set2DSymbolForProduct(airDevice, handle);
						}

						allHandles.Add(handle);
						if (JigglerUtils.Jigg(allHandles, position) != JigglerUtils.JigglingResult.Retry)
						{
							magiCom.ErasePart(allHandles);
							DeleteTempDatabase(airDevice);
							return productCodeAll;
						}

						updatedXData = XmlSerializeUtils.SerializeObject(airDevice);

						position = magiCom.GetPartAttribute<Point3D>(handle, "/part/position/wcs");
						var newPos = new Point3D(position.X, position.Y, variant.Offset);
						magiCom.MovePart(new AcadHandlesList(handle), position, direction, normal, newPos, direction, normal);
					}

					// The serialized device stored here is what GetAirDevice deserializes when the
					// part is later selected.
					XDataUtils.SetXrecord(handle, CustomerData.CustomerSpecificData.XRecordApplicationName,
						CustomerData.CustomerSpecificData.XRecordVariableName, updatedXData);

					productCodeAll = airDevice.GetSelectedVariantProductCodeAll();
				}
				else if (insertMode == InsertMode.InsertForMcOnly)
				{
					// Deletes the fan remembered by SelectDuctFanForUpdate before inserting, so an
					// update replaces the old fan instead of adding a second one.
					RemovePart();
					if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20151100, true))
					{
						ObjectId lastObjId = ACADUtils.GetLastObjectId();
						AutoCadCommandLine.MagiInsProd(airDevice.QpdTempFileName, airDevice.Class, airDevice.ID);
						// Every new object whose product key equals one of the device's variant
						// ids is treated as inserted, so several handles can be returned.
						List<string> insertedHandles = GetHandlesOfInsertedProductVariants(lastObjId, airDevice);
						foreach (string productHandle in insertedHandles)
						{
							CustomerData customerSpecificData = CustomerData.CustomerSpecificData;
							if (!string.IsNullOrEmpty(customerSpecificData.XRecordApplicationName)
								&& !string.IsNullOrEmpty(customerSpecificData.XRecordVariableName))
							{
								string xdata = XmlSerializeUtils.SerializeObject(airDevice);
								// For fans, the original Xrecord text, when kept, is stored in
								// place of a fresh serialization, so the stored data matches what
								// came in.
								if (airDevice.IsFanType())
								{
									string originalXdata = ((Fan)airDevice).OriginalData;
									if (originalXdata != null && !string.IsNullOrEmpty(originalXdata))
									{
										xdata = originalXdata;
									}
									else
									{
										xdata = XmlSerializeUtils.SerializeObject((Fan)airDevice);
									}
								}

								XDataUtils.SetXrecord(productHandle,
									customerSpecificData.XRecordApplicationName,
									customerSpecificData.XRecordVariableName,
									xdata);
							}

							// Writes user variables and the fan description to all inserted
							// handles.
							SetAdditionalProperties(insertedHandles, airDevice);
						}
					}
					else
					{
						// Without BelviLix loaded, the product goes in as plain AutoCAD geometry.
						// The qmodel is converted to a DXF in the application temp folder, named
						// with the first 8 characters of a new GUID. DeviceToAutoCAD installs that
						// DXF with the serialized device data, and the file is deleted afterwards.
						AirDeviceVariant variant = airDevice.GetSelectedVariant();
						CustomerData customerSpecificData = CustomerData.CustomerSpecificData;
						QmodelService qmodelService = new QmodelService(airDevice.GetModelStream(), variant.GeometryModelParams);
						string dxfFileName = Guid.NewGuid().ToString().Substring(0, 8);
						qmodelService.ConvertQmodelToDxf(Utils.GetApplicationTempPath(customerSpecificData.XRecordApplicationName) + dxfFileName + ".dxf");
						string updatedXData = airDevice.IsFanType() ? XmlSerializeUtils.SerializeObject((Fan)airDevice) : XmlSerializeUtils.SerializeObject(airDevice);
						DeviceToAutoCAD jigObj = new DeviceToAutoCAD();
						jigObj.InstallDxfDevice(customerSpecificData.XRecordApplicationName, dxfFileName + ".dxf",
							updatedXData);
						File.Delete(Utils.GetApplicationTempPath(customerSpecificData.XRecordApplicationName) + dxfFileName + ".dxf");
					}

					productCodeAll = airDevice.GetProductCodeAll();
				}
				else
				{
					// Insert mode adds the device to the project and queues a BelviLix command
					// that the user completes on the command line.
					productCodeAll = McCommandLineInsert(airDevice);
				}

				// The temp database is removed on every branch that reaches here. Early returns
				// above that delete it do so themselves.
				DeleteTempDatabase(airDevice);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Cannot insert device to BelviLix project." + Environment.NewLine + ex.Message,
					"Air device insert operation", MessageBoxButton.OK, MessageBoxImage.Error);
			}

			return productCodeAll;
		}

		/// <summary>
		/// Builds a roof cowl package from one or two devices, jigs all of its parts at the UCS
		/// origin, and optionally writes an info text beside it. Returns the product code of the
		/// created device, which is the exhaust cowl's for a pair. Returns empty when creation
		/// fails or the jig is not accepted.
		/// </summary>
		public override string InsertAirDevicePackage(AirDevicePackage package)
		{
			AcadHandlesList allHandles = new AcadHandlesList();
			string installedHandle = string.Empty;
			string productCode = string.Empty;
			try
			{
				// Opens a fresh database holder that CreateAirDevice and CreateCombinationDevice
				// reuse while reading each device's QPD stream.
				qpdManager = new QPDManager("AutoCAD");

				switch (package.Devices.Count)
				{
					case 1:
						installedHandle = CreateAirDevice(package, package.Devices.First(), ref productCode);
						if (installedHandle == string.Empty)
						{
							// An empty handle is turned into an exception so the catch below
							// closes the database and returns empty.
							throw new Exception();
						}

						allHandles.Add(installedHandle);

						if (package.IncludesRoofInlet)
						{
							RoofInletService roofInletService = new RoofInletService(qpdManager, this);
							roofInletService.CreateRoofInlet(package, installedHandle, ref allHandles);
						}
						break;
					case 2:

						// Two devices are built as an exhaust cowl carrying an outdoor air
						// connection stub. With any other count no part is created here.
						installedHandle = CreateCombinationDevice(package, ref allHandles, ref productCode);
						break;
					default:
						break;
				}

				// All created handles are grouped into one product package before jigging, so the
				// parts move as one.
				magiCom.CreateProductPackage(installedHandle, allHandles, "All", "Hide", "All", string.Empty);

				var pointOffset = ACADUtils.TransformByUCSNoInverse(new Point3D(0, 0, 0));
				JigglerUtils.JigglingResult jigResult = JigglerUtils.Jigg(allHandles, pointOffset);
				if (jigResult != JigglerUtils.JigglingResult.Retry)
				{
					magiCom.ErasePart(allHandles);
					qpdManager.CloseDatabase();
					return string.Empty;
				}

				if (package.CreateInfoText)
				{
					CreateInfoTextForAirDevicePackage(package, installedHandle);
				}

				// The database is closed on success, on a cancelled placement and after an exception.
				qpdManager.CloseDatabase();
			}
			catch (Exception)
			{
				qpdManager.CloseDatabase();
				return string.Empty;
			}

			return productCode;
		}

		/// <summary>
		/// Returns the device behind the selected part, or null with cancelled set when the user
		/// cancels. A pre-selected object is used directly. Otherwise the user is prompted and the
		/// first picked handle is used. Without an Xrecord, and when the customer supports database
		/// products, the device is rebuilt from part attributes instead. Any exception is swallowed
		/// and gives null.
		/// </summary>
		public override AirDevice GetAirDevice(out bool cancelled, out bool preSelected, string userPrompt = "Select product")
		{
			cancelled = false;
			preSelected = false;
			try
			{
				CustomerData customerData = CustomerData.CustomerSpecificData;
				// The pre-selection path sets preSelected and skips the additional-properties
				// Xrecord that the prompted path reads.
				if (ACADUtils.SingleObjectSelected(out string handle))
				{
					preSelected = true;
					if (string.IsNullOrEmpty(handle))
					{
						return null;
					}

					string metaData = XDataUtils.GetXrecord(handle, customerData.XRecordApplicationName,
						customerData.XRecordVariableName);

					if (string.IsNullOrEmpty(metaData) && customerData.SupportMcDatabaseProducts)
					{
						// Product is created from MC Molio database by BelviLix.
						return HandleMcDatabaseProduct(handle);
					}

					return SerializeAndReadAirDevice(metaData, handle);
				}

				SelectObjectsRetVal retVal = SelectObjectsRetVal.Ok;
				AcadHandlesList handlesList = ACADUtils.SelectObjects(userPrompt, out retVal, true);

				// Cancellation only sets the flag. The Ok check below then fails and null is
				// returned.
				if (retVal == SelectObjectsRetVal.Cancel)
				{
					cancelled = true;

				}

				if (retVal == SelectObjectsRetVal.Ok && handlesList.Any())
				{
					handle = handlesList.First();
					string metaData = XDataUtils.GetXrecord(handle, customerData.XRecordApplicationName,
						customerData.XRecordVariableName);

					if (string.IsNullOrEmpty(metaData) && customerData.SupportMcDatabaseProducts)
					{
						// Product is created from MC Molio database by BelviLix.
						return HandleMcDatabaseProduct(handle);
					}

					AirDevice airDevice = SerializeAndReadAirDevice(metaData, handle);
					// Additional properties live in a second Xrecord named by the variable name
					// plus "_additionalProps". When present, they replace the selected variant's
					// list.
					string updatedMetaDataIdentifier = CustomerData.CustomerSpecificData.XRecordVariableName + "_additionalProps";
					string updatedMetaData = XDataUtils.GetXrecord(handle, CustomerData.CustomerSpecificData.XRecordApplicationName, updatedMetaDataIdentifier);

					if (!string.IsNullOrEmpty(updatedMetaData))
					{
						AirDeviceVariant variant = airDevice.GetSelectedVariant();
						if (variant != null)
						{
							variant.AdditionalProperties =
								XmlSerializeUtils.DeserializeObject<List<KeyValueItem>>(updatedMetaData);
						}
					}

					return airDevice;
				}

				// Selection might have been cancelled (handle is null)
				return null;
			}
			catch
			{
				// Could not convert to AirDevice.
			}

			return null;
		}

		/// <summary>
		/// Builds a one-variant AirDevice from the attributes of a part placed straight from the
		/// BelviLix product database. This works only when the customer data supports that
		/// manufacturer and class. The class decides the device type. Terminal classes give a plain
		/// AirDevice, beam classes a ClimateBeam, flow damper spellings a FlowDamper, and any other
		/// class gives null. With readWorkingPoints false, powers, airflow and pressure drop stay
		/// at their defaults.
		/// </summary>
		public AirDevice HandleMcDatabaseProduct(string handle, bool readWorkingPoints = true)
		{
			string manufacturer = magiCom.GetPartAttribute<string>(handle, "/part/product/manufacturer");
			string partClass = magiCom.GetPartAttribute<string>(handle, "/part/qpdclass/name");

			if (CustomerData.CustomerSpecificData.IsDBProductSupportedByPlugin(manufacturer, partClass))
			{
				AirDevice airDevice = null;
				AirDeviceVariant variant = null;

				// The lower-case spelling is normalized first, so the beam case and
				// airDevice.Class always use "CoolingBeamType".
				if (partClass == "CoolingbeamType")
				{
					partClass = "CoolingBeamType";
				}

				QPDManager.MagiQpdSrvClassId(partClass);

				var productKey = magiCom.GetPartAttribute<string>(handle, "/part/productkey");

				if (ConnectionModule == null)
				{
					MessageBox.Show("Connection module object is null.", CustomerData.CustomerSpecificData.ApplicationName);
					return null;
				}

				switch (partClass)
				{
					case "dSupplyType":
					case "dExtractType":
					case "dExhaustType":
					case "dOutdoorType":
						airDevice = new AirDevice();
						variant = new AirDeviceVariant();
						break;
					case "CoolingBeamType":
					case "CoolingbeamType":
						airDevice = new ClimateBeam();
						ClimateBeamVariant climateBeamVariant = new ClimateBeamVariant();
						if (readWorkingPoints)
						{
							// Each power is read in its own try block, so a missing cooling
							// attribute does not stop the heating read. A failed read leaves that
							// power at its default.
							try
							{
								climateBeamVariant.CoolingPower = magiCom.GetPartAttribute<double>(handle, "/internal/part/cooling/p/w");
							}
							catch (Exception)
							{
							}

							try
							{
								climateBeamVariant.HeatingPower = magiCom.GetPartAttribute<double>(handle, "/internal/part/heating/p/w");
							}
							catch (Exception)
							{
							}
						}

						variant = climateBeamVariant;
						break;
					case "dFlowDamperType":
					case "dFlowdamperType":
						airDevice = new FlowDamper();
						variant = new AirDeviceVariant();
						break;
				}

				if (airDevice != null)
				{
					// The series id becomes the device ID, and the part's product code becomes the
					// device-level code under area "ALL".
					airDevice.ID = magiCom.GetPartAttribute<string>(handle, "/Part/Serie/ID");

					string productCode = magiCom.GetPartAttribute<string>(handle, "/part/product/productcode");
					airDevice.ManufArticleNumber = productCode;

					airDevice.ProductCodes = new List<ProductCode>();
					airDevice.ProductCodes.Add(new ProductCode
					{
						Area = "ALL",
						Value = productCode
					});

					airDevice.Class = partClass;
					// The geometry model id comes from the project's own QPD file, not from the
					// drawing.
					airDevice.GeometryModelID = ReadGeometryModelIdFromMcProject(airDevice.ID, airDevice.Class);

					airDevice.Variants = new List<AirDeviceVariant>();

					// The variant ID is the part's product key. GetActiveVariant matches on that
					// key when the device is read again.
					variant.ID = magiCom.GetPartAttribute<string>(handle, "/part/productkey");

					string productCodeVariant = magiCom.GetPartAttribute<string>(handle, "/part/productcode");
					variant.ProductCodes = new List<ProductCode>();
					variant.ProductCodes.Add(new ProductCode
					{
						Area = "ALL",
						Value = productCodeVariant
					});
					variant.GeometryModelParams = magiCom.GetPartAttribute<string>(handle, "/part/geometry/qmodel/parameters");

					if (readWorkingPoints)
					{
						try
						{
							variant.AirFlow = magiCom.GetPartAttribute<float>(handle, "/part/qv_sizingflow/ls");
							variant.PressureDrop = magiCom.GetPartAttribute<float>(handle, "/part/dptot_sizingflow/pa");
						}
						catch (Exception)
						{
						}
					}

					airDevice.Variants.Add(variant);
					return airDevice;
				}
			}

			return null;
		}

		/// <summary>
		/// Inserts a silencer through the -MAGIINSTALLNEWPRODUCT command. The product and variant
		/// records are found by their first product codes, and the database is closed before
		/// throwing when either is missing. Returns the product record id. device is the same
		/// object as silencer, so the selection and ID set here change the caller's instance.
		/// </summary>
		public override string InsertSilencer(Silencer silencer)
		{
			QPDManager qdbService = new QPDManager("AutoCAD");
			qdbService.OpenDb(string.Empty);

			string prodId = qdbService.FindRecordIDWithProductCode(silencer.ProductCodes[0].Value, silencer.Class);
			if (prodId == string.Empty)
			{
				qdbService.CloseDB();
				throw new Exception("Product could not be found from database.");
			}

			string variantId = qdbService.FindRecordIDWithProductCode(silencer.Variants[0].ProductCodes[0].Value, silencer.Class, isVariant: true);
			if (variantId == string.Empty)
			{
				qdbService.CloseDB();
				throw new Exception("Variant could not be found from database.");
			}

			AirDevice device = silencer;
			device.Variants[0].Selected = "1";
			device.SetSelectedVariantId(variantId);
			device.ID = prodId;

			// The found records are copied into a temp QPD file, which the command reads and which
			// is then deleted. A failed delete is ignored.
			qdbService.OpenTempDb(ref device);
			qdbService.CopyAirDeviceRecords(ref device);
			qdbService.CloseDB();

			Application.DocumentManager.MdiActiveDocument.Editor.Command("-MAGIINSTALLNEWPRODUCT", device.QpdTempFileName, silencer.Class, prodId);

			try
			{
				if (File.Exists(device.QpdTempFileName))
				{
					File.Delete(device.QpdTempFileName);
				}
			}
			catch (Exception)
			{
				// Could not remove the temp file
			}

			return prodId;
		}

		public override string InsertDuctAccessory(AirDevice ductAccessory, object viewConfig, bool oneInstanceOnly = false)
		{
			// A new accessory replaces nothing, even after a fan update that was not finished.
			ProductToBeRemovedHandle = null;
			// InsertForMcOnly mode is used, so the cleared handle makes RemovePart skip deletion.
			return InsertAirDevice(ductAccessory, InsertMode.InsertForMcOnly, viewConfig);
		}

		/// <summary>
		/// Returns the first object created after lastObjectId whose user code and class match,
		/// with class compared case-insensitively. If nothing newer is found, all drawing objects
		/// are scanned in reversed order. Returns empty when no object matches.
		/// </summary>
		public string GetHandleOfInsertedProduct(ObjectId lastObjectId, AirDevice device, string prodUserCode)
		{
			List<string> insertedProductHandles = ACADUtils.GetInstalledObjectHandles(lastObjectId);

			if (insertedProductHandles == null || insertedProductHandles.Count == 0)
			{
				insertedProductHandles = ACADUtils.GetAllObjectHandles();
				insertedProductHandles.Reverse();
			}

			foreach (string handle in insertedProductHandles)
			{
				string usercode = magiCom.GetPartAttribute<string>(handle, "/part/usercode");
				string installedProductClass = magiCom.GetPartAttribute<string>(handle, "/part/qpdclass/name");
				if (usercode == prodUserCode && installedProductClass.Equals(device.Class, StringComparison.CurrentCultureIgnoreCase))
				{
					return handle;
				}
			}

			return string.Empty;
		}

		public override DuctData ReadDuctData(string applicationName)
		{
			// Delegates to BelviLixMgr with a prompt that lets the user skip by pressing Esc.
			return BelviLixMgr.ReadDuctData(applicationName,
				"Select duct or bend where device will be connected or continue without data by pressing Esc button");
		}

		/// <summary>
		/// Turns the qmodel's connection ports into stubs and keeps only ids from minId to maxId.
		/// Ports 200–260 take a system type from partClass, and ports 790–799 from
		/// partClassExtraConn. Only exhaust and outdoor classes set a type, and other classes leave
		/// SysType at its default. For example, with range 790–799 and an outdoor extra class, port
		/// 795 gets the fresh air system type and port 210 is dropped.
		/// </summary>
		public List<BelviLixConnectionStub> GetPartConnections(ref MemoryStream modelStream, string modelParams,
			string partClass, string partClassExtraConn, short minId = 0, short maxId = 1000)
		{
			QmodelService qmodelService = new QmodelService(ref modelStream, modelParams);
			List<BelviLixConnectionStub> stubs = new List<BelviLixConnectionStub>();
			foreach (ConnectionPort port in qmodelService.GetConnectionPorts())
			{
				BelviLixConnectionStub stub = new BelviLixConnectionStub()
				{
					Id = port.ID,
					Position = port.Position,
					Direction = port.Direction,
					Normal = port.Normal
				};
				if (port.ID >= minId
					&& port.ID <= maxId)
				{
					if (port.ID >= 200 && port.ID <= 260)
					{
						switch (partClass)
						{
							case "dExhaustType":
								stub.SysType = MagiDefines.EWA_SystemType.EWA_SYS_MECHVENTILATIONEXHAUST;
								break;
							case "dOutdoorType":
								stub.SysType = MagiDefines.EWA_SystemType.EWA_SYS_MECHVENTILATIONFRESH;
								break;
						}
					}
					else if (port.ID >= 790 && port.ID <= 799)
					{
						switch (partClassExtraConn)
						{
							case "dExhaustType":
								stub.SysType = MagiDefines.EWA_SystemType.EWA_SYS_MECHVENTILATIONEXHAUST;
								break;
							case "dOutdoorType":
								stub.SysType = MagiDefines.EWA_SystemType.EWA_SYS_MECHVENTILATIONFRESH;
								break;
						}
					}

					stubs.Add(stub);
				}
			}

			// Sorting depends on the comparison that BelviLixConnectionStub defines.
			stubs.Sort();
			return stubs;
		}

		/// <summary>
		/// Finds a duct series for a size. Shape 0 gives a size name such as "200", and shape 1
		/// gives one such as "400x200". One series with that size is returned as is. With several,
		/// the first whose lower-cased name lacks the filtered text is returned. With none,
		/// sizeMissing is set, but a fallback still tries any series of the right shape. errMsg is
		/// filled only when null is returned.
		/// </summary>
		public MagiProjDuctSerie GetFirsMatchingDuctSeries(ref string errMsg, ref bool sizeMissing, int shapeID, double dim1, double dim2 = 0)
		{
			List<MagiProjDuctSerie> ductSeries = magiCom.GetDuctSeries();
			string sizeName = string.Empty;
			errMsg = string.Empty;
			sizeMissing = false;

			switch (shapeID)
			{
				case 0:
					sizeName = $"{dim1}";
					break;
				case 1:
					sizeName = $"{dim1}x{dim2}";
					break;
			}

			// Any other shapeID leaves sizeName empty, so only a size literally named empty can
			// match.
			List<MagiProjDuctSerie> seriesMatchingShape = ductSeries.Where(
				series => series.Sizes.Find(ductSize => ductSize.Name == sizeName) != null).ToList();

			switch (seriesMatchingShape.Count)
			{
				case 0:
					// No matching size.
					sizeMissing = true;
					break;
				case 1:
					// Only one size, can use it as default.
					return seriesMatchingShape.First();
				default:
					// Prefer other than Lindab duct series if more than one is found.
					foreach (MagiProjDuctSerie series in seriesMatchingShape.Where(series => !series.Name.ToLower().Contains("lindab")))
					{
						return series;
					}

					break;
			}

			// Fallback for shape 1: the first series with any size containing "x". For all other
			// shapes: the first series with any size lacking "x". This check on the name is
			// case-sensitive, unlike the one above.
			foreach (MagiProjDuctSerie series in ductSeries)
			{
				switch (shapeID)
				{
					case 1:

						if (series.Sizes.Find(ductSize => ductSize.Name.Contains("x") && !series.Name.Contains("Lindab")) != null)
						{
							return series;
						}
						break;
					default:
						if (series.Sizes.Find(ductSize => !ductSize.Name.Contains("x") && !series.Name.Contains("Lindab")) != null)
						{
							return series;
						}

						break;
				}
			}

			// Could not find matching size in any series, return null.
			errMsg = string.Format(shapeID == 1
				? "Could not find rectangular duct series."
				: "Could not find circular duct series.");

			return null;
		}

		/// <summary>
		/// Marks and returns the first variant whose ID equals the part's product key, or failing
		/// that, whose product codes contain the part's product code. Returns null and leaves the
		/// selection unchanged when no variant matches.
		/// </summary>
		public AirDeviceVariant GetActiveVariant(ref AirDevice airDevice, string handle)
		{
			int variantIndex = 0;
			foreach (AirDeviceVariant variant in airDevice.Variants)
			{
				var productKey = magiCom.GetPartAttribute<string>(handle, "/part/productkey");
				if (productKey == variant.ID)
				{
					airDevice.SetSelectedVariantWithIndex(variantIndex);
					return variant;
				}

				var productCode = magiCom.GetPartAttribute<string>(handle, "/part/productcode");
				var productCodeVariant =
					variant.ProductCodes.Find(code => code.Value == productCode);

				if (productCodeVariant != null)
				{
					airDevice.SetSelectedVariantWithIndex(variantIndex);
					return variant;
				}

				variantIndex++;
			}

			return null;
		}

		/// <summary>
		/// Loads the symbol model into BelviLix binary slot 0 and points the part's symbol at that
		/// slot. Length falls back to 100 when SymbolSize is not positive. Flow and fire dampers
		/// get scale mode 2, and all others get 0.
		/// </summary>
		public void Set2DSymbolForProduct(AirDevice airDevice, string handle)
		{
			if (!string.IsNullOrEmpty(airDevice.SymbolId))
			{
				magiCom.BinVariableSetData(0, airDevice.SymbolModelData);
				magiCom.SetPartAttribute<int>(handle, "/part/geometry/symbol/gm_model/binvar", 0);
				var symbolLength = airDevice.SymbolSize > 0
					? airDevice.SymbolSize
					: 100;
				magiCom.SetPartAttribute<double>(handle, "/part/geometry/symbol/length", symbolLength);

				if (airDevice is FlowDamper || airDevice is FireDamper)
				{
					magiCom.SetPartAttribute<int>(handle, "/part/geometry/symbol/scalemode/id", 2);
				}
				else
				{
					magiCom.SetPartAttribute<int>(handle, "/part/geometry/symbol/scalemode/id", 0);
				}
			}
		}

		/// <summary>
		/// Like GetHandleOfInsertedProduct, but collects every matching handle and matches on
		/// product key against any variant id.
		/// </summary>
		public List<string> GetHandlesOfInsertedProductVariants(ObjectId lastObjectId, AirDevice device)
		{
			List<string> productHandles = new List<string>();
			List<string> insertedProductHandles =
				ACADUtils.GetInstalledObjectHandles(lastObjectId);

			if (insertedProductHandles == null || insertedProductHandles.Count == 0)
			{
				insertedProductHandles = ACADUtils.GetAllObjectHandles();
				insertedProductHandles.Reverse();
			}

			foreach (string handle in insertedProductHandles)
			{
				string productKey = magiCom.GetPartAttribute<string>(handle, "/part/productkey");
				// A handle is kept when one of the device's variants has this product key.
				if (device.Variants.Any(v => v.ID == productKey))
				{
					productHandles.Add(handle);
				}
			}

			return productHandles;
		}

		public override FanDuctData ReadFanDuctData(string applicationName, bool bendIsAllowed = true)
		{
			// Delegates to BelviLixMgr. bendIsAllowed is passed through to control whether a bend
			// may be picked.
			return BelviLixMgr.ReadFanDuctData(applicationName,
				"Select duct for reading the data or press ESC key to continue:", bendIsAllowed);
		}

		/// <summary>
		/// Lets the user pick a fan placed by this plugin and returns its selected variant, or null
		/// with a message when the pick fails a check. Passing the checks also arms
		/// ProductToBeRemovedHandle for replacement on the next InsertForMcOnly insert. With
		/// BelviLix loaded, ductData is rebuilt from connected ducts. Each duct overwrites it, so
		/// the last duct found wins. Without BelviLix, ductData is left as passed in.
		/// </summary>
		public override AirDeviceVariant SelectDuctFanForUpdate(ref FanDuctData ductData)
		{
			CustomerData customerData = CustomerData.CustomerSpecificData;
			SelectObjectsRetVal selectOption = SelectObjectsRetVal.Ok;
			AcadHandlesList handlesList = ACADUtils.SelectObjects(customerData.ApplicationName + ": Select fan", out selectOption, true);
			if (handlesList == null || selectOption != SelectObjectsRetVal.Ok || handlesList.Count <= 0)
			{
				return null;
			}

			string handle = handlesList.First();

			if (string.IsNullOrEmpty(handle) || string.IsNullOrEmpty(customerData.XRecordApplicationName) ||
				string.IsNullOrEmpty(customerData.XRecordVariableName))
			{
				return null;
			}

			string metaData = XDataUtils.GetXrecord(handle, customerData.XRecordApplicationName,
				customerData.XRecordVariableName);

			if (string.IsNullOrEmpty(metaData))
			{
				MessageBox.Show(
					$"Please select {customerData.ManufacturerName} fan which is inserted via the plugin to BelviLix project or directly to AutoCAD drawing.",
					customerData.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);

				return null;
			}

			// The type check is a plain text search for "dFanType" in the stored XML, made before
			// deserializing.
			if (!metaData.Contains("dFanType"))
			{
				MessageBox.Show("Selected device is not fan type. Please select a fan.", customerData.ApplicationName,
					MessageBoxButton.OK, MessageBoxImage.Information);

				return null;
			}

			AirDevice fan = Utils.DeserializeToProduct(metaData);

			// Manufacturers are compared case-insensitively, so a fan from another manufacturer's
			// plugin is rejected.
			if (!customerData.ManufacturerName.ToLower().Equals(fan.Manufacturer.ToLower()))
			{
				MessageBox.Show(
					$@"Selected fan is not {customerData.ManufacturerName} fan. Please select another fan.",
					customerData.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);

				return null;
			}

			// Stored only for a fan that passed the checks above, for removal on the next insert.
			ProductToBeRemovedHandle = handle;

			if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20151100, true))
			{
				MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
				List<string> connectedParts = magiComUtils.GetAllConnectedParts(handle, true);
				foreach (string productHandle in connectedParts)
				{
					if (magiComUtils.IsPartOfType(productHandle, "EWAPART_DUCT"))
					{
						double airFlow = magiComUtils.GetPartAttribute<double>(productHandle, "/Part/qv_SizingFlow/ls", 0d);
						double deltaP = magiComUtils.GetPartAttribute<double>(productHandle, "/Part/p_SizingFlow/Pa", 0d);
						var systemType = magiComUtils.GetPartAttribute(productHandle, "/Part/System/Type/ID",
							MagiDefines.EWA_SystemType.EWA_SYS_NONE);
						ductData = new FanDuctData
						{
							AirFlowLs = airFlow,
							Pressuredrop_Pa = deltaP,
							SystemType = systemType.ToString()
						};

						string shape = magiComUtils.GetPartAttribute<string>(productHandle, "/part/shape/name");
						// A shape name containing "rect" gives DuctType 2 with width and height.
						// Any other name gives DuctType 1 with diameter.
						if (shape.ToLower().Contains("rect"))
						{
							double width = magiComUtils.GetPartAttribute<double>(productHandle, "/part/width");
							double height = magiComUtils.GetPartAttribute<double>(productHandle, "/part/height");
							ductData.DuctType = 2;
							ductData.WidthMm = width;
							ductData.HeightMm = height;
						}
						else
						{
							double diameter = magiComUtils.GetPartAttribute<double>(productHandle, "/part/diameter");
							ductData.DuctType = 1;
							ductData.DiameterMm = diameter;
						}

					}
				}
			}

			return fan?.GetSelectedVariant();
		}

		/// <summary>
		/// Derives the project QPD path by swapping the ".EPJ" or ".epj" extension of the drawing's
		/// project file. It fetches the device's record by class and id, and returns attribute
		/// 1549, or 1525 when that is empty. Returns empty when the record is not found.
		/// </summary>
		private string ReadGeometryModelIdFromMcProject(string dbDeviceId, string className)
		{
			string geomId = string.Empty;
			string qpdName = magiCom.GetPartAttribute<string>("", "/dwg/epjfilename").Replace(".EPJ", ".qpd");
			qpdName = qpdName.Replace(".epj", ".qpd");
			QPDManager qpdManager = new QPDManager("AutoCAD");
			qpdManager.OpenDb(qpdName);
			uint classId = QPDManager.MagiQpdClassId(className);

			if (qpdManager.FetchEqualRec(classId, dbDeviceId))
			{
				geomId = qpdManager.GetStringAttribute(1549);
				if (string.IsNullOrEmpty(geomId))
				{
					geomId = qpdManager.GetStringAttribute(1525);
				}
			}

			qpdManager.CloseDatabase();
			return geomId;
		}

		/// <summary>
		/// Builds a multiline label and places it 1400 drawing units beside the package head,
		/// offset along its direction rotated by -90 degrees. Example for one round exhaust device
		/// with user code UC, diameter 250 and 40 l/s: "UC-250\n40 l/s\n". Shape ids other than 0
		/// and 1 omit the size line.
		/// </summary>
		private void CreateInfoTextForAirDevicePackage(AirDevicePackage devicePackage, string handle)
		{
			int shapeId = magiCom.GetPartAttribute<int>(handle,
				"/part/connection[0]/ductsize/shape/id");
			string infoText = string.Empty;
			switch (shapeId)
			{
				case 0:
					int diameter = magiCom.GetPartAttribute<int>(handle,
						"/part/connection[0]/ductsize/diameter");
					infoText = string.Format("{0}-{1}\n", devicePackage.UserCode, diameter);
					break;
				case 1:
					int width = magiCom.GetPartAttribute<int>(handle,
						"/part/connection[0]/ductsize/width");
					int height = magiCom.GetPartAttribute<int>(handle,
						"/part/connection[0]/ductsize/height");
					infoText = string.Format("{0}-{1}x{2}\n", devicePackage.UserCode, width, height);
					break;
			}

			if (devicePackage.Devices.Count == 1)
			{
				// A single device shows the exhaust airflow when the package includes an exhaust
				// device, otherwise the outdoor airflow. A pair shows "outdoor/exhaust l/s".
				infoText += devicePackage.IncludesExhaustDevice ? devicePackage.ExhaustAirflow.ToString() : devicePackage.OutdoorAirflow.ToString();
				infoText += " l/s\n";
			}
			else
			{
				infoText += string.Format("{0}/{1} l/s\n", devicePackage.OutdoorAirflow, devicePackage.ExhaustAirflow);
			}

			if (devicePackage.IncludesRoofInlet)
			{
				// The inlet line follows, for example "IN-030 H=500". Both helpers return empty
				// for other customers, which gives "IN- H=".
				string inletSize = GetInletSizeFromProductCode(devicePackage.Inlet.Variant.ProductCodes[0].Value);
				string inletHeight = GetInletHeightFromProductCode(devicePackage.Inlet.Variant.ProductCodes[0].Value);
				infoText += devicePackage.InletUserCode + "-" + inletSize + " H=" + inletHeight;
			}

			Point3D position = magiCom.GetPartAttribute<Point3D>(handle, "/part/position/wcs");
			Vector3D direction = magiCom.GetPartAttribute<Vector3D>(handle, "/part/direction/wcs");

			Point3D textPosition = position;
			Vector3D offsetVector = ACADUtils.RotateVector(direction, -90);
			Vector3d offsetVectord = new Vector3d(offsetVector.X, offsetVector.Y, offsetVector.Z);
			offsetVectord = offsetVectord.MultiplyBy(1400);
			textPosition = ACADUtils.MovePointByVector(textPosition, ACADUtils.AcadVectorToDotNetVector(offsetVectord));

			ACADUtils.CreateMultilineText(infoText, textPosition, direction, 1400d, "Cowl Text", "cowltxt", 150d, 0xFF0000);
		}

		/// <summary>
		/// Example trace: "XXX-030-500" has its first dash at index 3, leaving "030-500". Its next
		/// dash is at index 3, so "030" is returned. Returns empty without a second dash or for
		/// other customers.
		/// </summary>
		private string GetInletSizeFromProductCode(string productCode)
		{
			if (CustomerData.CustomerSpecificData.Customer == "TeltaTec")
			{
				// From product code [productCode] size value is between two - characteres.
				// Example productCode = "XXX-030-500" diameter == 030 and height = 500.

				int index = productCode.IndexOf("-", StringComparison.Ordinal);
				if (index >= 0)
				{
					string cleanedUpProductCode = productCode.Remove(0, index + 1);

					int diameterHeightSeparatorIndex = cleanedUpProductCode.IndexOf("-", StringComparison.Ordinal);
					if (diameterHeightSeparatorIndex >= 0)
					{
						return cleanedUpProductCode.Substring(0, diameterHeightSeparatorIndex);
					}
				}
			}

			return string.Empty;
		}

		private bool RemovePart()
		{
			// True only when the part is erased through BelviLix. A plain AutoCAD object removal
			// returns false.
			bool retVal = false;
			// The handle is remembered by SelectDuctFanForUpdate, so a fan picked for update is
			// replaced on the next InsertForMcOnly insert; it is then forgotten.
			if (!string.IsNullOrEmpty(ProductToBeRemovedHandle))
			{
				if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20151100, true))
				{
					MagiComUtils.GetMagiComUtilsInstance().ErasePart(ProductToBeRemovedHandle);
					retVal = true;
					Application.DocumentManager.MdiActiveDocument.Editor.Regen();
				}
				else
				{
					ACADUtils.RemoveObject(ProductToBeRemovedHandle);
				}
				ProductToBeRemovedHandle = null;
			}

			return retVal;
		}

		/// <summary>
		/// Runs for each handle in turn. The fan description is written only when it is not null.
		/// </summary>
		private void SetAdditionalProperties(List<string> handles, AirDevice airDevice)
		{
			foreach (string handle in handles)
			{
				InsertAdditionalProperties(airDevice, handle);
				if (airDevice.IsFanType() && airDevice is Fan fanDevice)
				{
					if (fanDevice.FanDescription != null)
					{
						magiCom.SetPartAttribute(handle, "/part/Description", fanDevice.FanDescription);
					}
				}
			}
		}

		private string GetInletHeightFromProductCode(string productCode)
		{
			if (CustomerData.CustomerSpecificData.Customer == "TeltaTec")
			{
				// From product code [productCode] size value is that behind last - characteres.
				// Example productCode = "XXX-000-030-500" diameter == 030 and height = 500.

				int index = productCode.LastIndexOf("-");
				// The text after the last dash. Example: "XXX-000-030-500" yields "500". A code
				// with no dash yields the whole code.
				return productCode.Substring(index + 1);
			}

			return string.Empty;
		}

		/// <summary>
		/// Deserializes the stored device and marks the variant that matches the part. It then
		/// refreshes live values: beams read powers and airflow from each package part, fan coils
		/// are returned unchanged, and others read airflow and pressure drop from the part itself.
		/// Returns null when the XML does not deserialize.
		/// </summary>
		private AirDevice SerializeAndReadAirDevice(string metaData, string handle)
		{
			AirDevice airDevice = Utils.DeserializeToProduct(metaData);
			if (airDevice == null)
			{
				return null;
			}

			AirDeviceVariant activeVariant = GetActiveVariant(ref airDevice, handle);

			if (airDevice is ClimateBeam)
			{
				if (activeVariant is ClimateBeamVariant climateBeamVariant)
				{
					// The parts are matched to project systems by id, with ventilation systems
					// first and then piping heating and cooling systems.
					var partListFromProduct = magiCom.GetPackagePartList(handle);
					List<BelviLixProjectSystem> belviLixProjSystems =
						AutoCadSystemsService.GetVentilationSystems();
					belviLixProjSystems.AddRange(AutoCadSystemsService
						.GetPipingHeatingAndCoolingSystems());
					foreach (string partHandle in partListFromProduct)
					{
						string partSystemId = magiCom.GetPartAttribute<string>(partHandle,
							"/part/system/id");
						BelviLixProjectSystem belviLixProjSystem =
							belviLixProjSystems.Find(system => system.ID == partSystemId);

						// Inside the wet-section system type, pipe system type 4 carries heating
						// and type 2 carries cooling, each read from its own power attribute.
						// Find returns null for a part whose system id is not among the
						// ventilation or piping systems; such a part is skipped.
						if (belviLixProjSystem == null)
						{
							continue;
						}

						if (belviLixProjSystem.SystemTypeID == MagiDefines.EWA_SystemType.ESTP_PIPE)
						{
							if (belviLixProjSystem.PipeSystemType ==
								Utils.PipeSystemType.PIPESYSTEM_HOTWATER_SUPPLY)
							{
								climateBeamVariant.HeatingPower =
									magiCom.GetPartAttribute<double>(partHandle, "/part/p_heating/w", 0d);
								climateBeamVariant.HeatingSystem = belviLixProjSystem;
							}

							if (belviLixProjSystem.PipeSystemType ==
								Utils.PipeSystemType.PIPESYSTEM_CHILLEDWATER_SUPPLY)
							{
								climateBeamVariant.CoolingPower =
									magiCom.GetPartAttribute<double>(partHandle, "/part/p_cooling/w", 0d);
								climateBeamVariant.CoolingSystem = belviLixProjSystem;
							}
						}
						else
						{
							climateBeamVariant.AirFlow =
								magiCom.GetPartAttribute<float>(partHandle, "/part/qv_sizingflow/ls", 0f);
							// The pressure drop is read from the beam's head handle, not from the
							// air part just matched.
							ReadPressureDrop(handle, climateBeamVariant);
						}
					}

				}
			}
			else if (airDevice is FanCoil fanCoil)
			{
				return fanCoil;
			}
			else
			{
				// Set airflow and pressure drop.
				activeVariant.AirFlow = magiCom.GetPartAttribute<float>(handle, "/part/qv_sizingflow/ls", 0);
				ReadPressureDrop(handle, activeVariant);
			}

			return airDevice;
		}

		/// <summary>
		/// Pressure drop comes from the part attribute. A value of zero or less falls back to an
		/// Xrecord named by the variable name plus "_pdrop", and then to the value the variant held
		/// before. For example, a part reporting 0 with no Xrecord keeps the deserialized 25 Pa.
		/// </summary>
		private void ReadPressureDrop(string handle, AirDeviceVariant airDeviceVariant)
		{
			// Set airflow and pressure drop.
			float defaultPressureDrop = airDeviceVariant.PressureDrop;
			airDeviceVariant.PressureDrop =
				(float)magiCom.GetPartAttribute<double>(handle, "/part/dptot_sizingflow/pa");

			if (airDeviceVariant.PressureDrop <= 0)
			{
				const string PRESSURE_DROP_APPENDIX = "_pdrop";
				string pressureDropXrecName = CustomerData.CustomerSpecificData.
					XRecordVariableName + PRESSURE_DROP_APPENDIX;
				string pressureDropXrecValue = XDataUtils.GetXrecord(handle, CustomerData.CustomerSpecificData.
					XRecordApplicationName, pressureDropXrecName);
				if (!string.IsNullOrEmpty(pressureDropXrecValue))
				{
					airDeviceVariant.PressureDrop = (float)Convert.ToDouble(pressureDropXrecValue);
				}
				else
				{
					airDeviceVariant.PressureDrop = defaultPressureDrop;
				}
			}
		}

		/// <summary>
		/// Adds one package device to the project and creates its terminal hanging at the package
		/// height, with the first variant. The first variant's product code is handed back through
		/// variantProductCode. Returns empty when the add call returns non-zero or any step throws.
		/// </summary>
		private string CreateAirDevice(AirDevicePackage devicePackage, AirDevice airDevice, ref string variantProductCode)
		{
			string handle;
			try
			{
				qpdManager.OpenDb(airDevice.QpdMemoryStream);
				variantProductCode = airDevice.Variants.First().GetProductCodeAll();

				if (magiCom.AddDeviceToBelviLixProject(airDevice.QpdMemoryStream, airDevice.Class, devicePackage.UserCode, airDevice.ID, airDevice.Variants.First().ID) != 0)
				{
					return string.Empty;
				}

				// Only the exhaust class uses the exhaust system and airflow. Every other class
				// uses the outdoor ones.
				string systemId = airDevice.Class == "dExhaustType"
					? devicePackage.ExhaustSystemID
					: devicePackage.OutdoorSystemID;

				// As the device is hanging from the roof the connection point must to be up.
				Point3D position =
					ACADUtils.TransformByUCSNoInverse(new Point3D(0, 0, devicePackage.HeightLevel));

				// Direction must to be parallel with X - axis (not dimensions).
				Vector3D direction = ACADUtils.TransformByUCS(new Vector3D(1, 0, 0));
				const int NO_GRIPS = 1;
				handle = magiCom.CreateAirTerminalDevice(airDevice.Class, devicePackage.UserCode,
					airDevice.ID, airDevice.Variants.First().ID,
					MagiDefines.GetTypeDefineByQPDClassName(airDevice.Class), systemId, position,
					direction, new Vector3D(0, 0, 1),
					airDevice.Class == "dExhaustType"
						? devicePackage.ExhaustAirflow
						: devicePackage.OutdoorAirflow, 90, NO_GRIPS);
				
				magiCom.SetPartAttribute(handle, "/part/behavior/list/append", "131001");
			}
			catch (Exception)
			{
				return string.Empty;
			}

			return handle;
		}

		/// <summary>
		/// Creates the exhaust cowl as the main part, then reads its qmodel connections 790–799.
		/// These become an outdoor air connection stub on the cowl, carrying the outdoor cowl's
		/// pressure drop curve and attenuation. The roof inlet, when included, is attached to that
		/// stub. If the variant record or the connection data is missing, only the exhaust cowl is
		/// created. The exhaust handle is returned either way.
		/// </summary>
		private string CreateCombinationDevice(AirDevicePackage devicePackage, ref AcadHandlesList handles, ref string variantProductCodeExhaust)
		{
			AirDevice exhaustDevice = devicePackage.ExhaustDevice;
			AirDeviceVariant exhaustVariant = exhaustDevice.Variants.FirstOrDefault();

			if (exhaustVariant == null)
			{
				return string.Empty;
			}

			string exhaustCowlHandle = CreateAirDevice(devicePackage, exhaustDevice, ref variantProductCodeExhaust);
			handles.Add(exhaustCowlHandle);

			MemoryStream exhCowlStream = qpdManager.GetQmodelStreamForRecord(
				5784897u, exhaustDevice.ID);

			if (qpdManager.FetchEqualRec(5784897u,
				exhaustVariant.ID))
			{
				if (string.IsNullOrEmpty(exhaustVariant.GeometryModelParams))
				{
					exhaustVariant.GeometryModelParams = qpdManager.
						GetStringAttribute(1507);
				}

				List<BelviLixConnectionStub> exhaustCowlConnections =
					GetPartConnections(ref exhCowlStream, exhaustVariant.GeometryModelParams,
					exhaustDevice.Class, devicePackage.IncludesOutdoorDevice ? devicePackage.OutdoorDevice.Class :
						devicePackage.ExhaustDevice.Class, 790, 799);
				int shapeId;
				double height, width;
				if (qpdManager.GetConnectionInfoFromAirDeviceDimData(out shapeId, out height, out width))
				{
					foreach (BelviLixConnectionStub stub in exhaustCowlConnections)
					{
						// Stub positions are raised by the package height and all stub vectors are
						// moved into the UCS, matching the cowl created at that height.
						stub.Position = ACADUtils.TransformByUCSNoInverse(new Point3D(stub.Position.X, stub.Position.Y,
							stub.Position.Z + devicePackage.HeightLevel));
						stub.ShapeID = shapeId;
						stub.Height = height;
						stub.Width = width;
						stub.Direction = ACADUtils.TransformByUCS(stub.Direction);
						stub.Normal = ACADUtils.TransformByUCS(stub.Normal);

						// A width of zero marks a round connection, and the height value then
						// serves as the diameter.
						if (width == 0)
						{
							stub.Diameter = height;
						}
					}

					AirDevice outdoorCowlDevice = devicePackage.OutdoorDevice;

					AirDeviceVariant outdoorCowlDeviceAirDeviceVariant =
						outdoorCowlDevice.Variants.FirstOrDefault();
					if (outdoorCowlDeviceAirDeviceVariant == null)
					{
						return string.Empty;
					}

					qpdManager.OpenDb(outdoorCowlDevice.QpdMemoryStream);

					// If the variant record is not found, the stub gets the curve's default
					// reference values and no attenuation.
					DpCurve dpCurve = new DpCurve();
					List<double> attenuationValues = null;
					if (qpdManager.FetchEqualRec(4476737u,
							outdoorCowlDeviceAirDeviceVariant.ID))
					{
						dpCurve = qpdManager.GetDpCurveAttribute();
						attenuationValues = qpdManager.GetAttenuationAttribute();
					}

					string outdoorStubHandle =
						magiCom.CreateConnectionStub("TerminalDevice",
						exhaustCowlHandle, Convert.ToInt32(devicePackage.OutdoorSystemID),
						(int)MagiDefines.EWA_SystemType.EWA_SYS_MECHVENTILATIONFRESH, string.Empty,
						devicePackage.OutdoorAirflow, 0, dpCurve.FlowRef, dpCurve.DpRef, 0, null,
						attenuationValues, exhaustCowlConnections);

					// The outdoor cowl is added and linked to the stub only when attenuation data
					// exists and BelviLix can calculate sound attenuation.
					if (attenuationValues != null && magiCom.BelviLixSupportsSoundAttenuationCalc())
					{
						magiCom.AddDeviceToBelviLixProject(outdoorCowlDevice.QpdMemoryStream,
							"dOutdoorType", "PLUGIN", outdoorCowlDevice.ID,
							outdoorCowlDeviceAirDeviceVariant.ID);
						magiCom.LinkStubToProduct(outdoorStubHandle, outdoorCowlDevice.ID,
							outdoorCowlDeviceAirDeviceVariant.ID, "AOD");
					}

					handles.Add(outdoorStubHandle);

					if (devicePackage.IncludesRoofInlet)
					{
						RoofInletService roofInletService = new RoofInletService(qpdManager, this);
						roofInletService.CreateRoofInletForCombinationCowl(devicePackage, exhaustCowlHandle,
							ref handles, outdoorStubHandle);
					}
				}
			}

			return exhaustCowlHandle;
		}

		/// <summary>
		/// Must run before DeleteTempDatabase, which deletes the file named by QpdTempFileName
		/// through the qpdManager set here. Devices that report CreateDatabase get new records
		/// built from their data, and others have existing records copied. The database is closed
		/// again before returning.
		/// </summary>
		private void CreateTempDatabase(ref AirDevice airDevice)
		{
			qpdManager = new QPDManager("AutoCAD");
			qpdManager.OpenTempDb(ref airDevice);
			if (airDevice.CreateDatabase())
			{
				qpdManager.CreateAirDeviceRecords(airDevice);
			}
			else
			{
				qpdManager.CopyAirDeviceRecords(ref airDevice);
			}

			qpdManager.CloseDB();
		}

		private void DeleteTempDatabase(AirDevice airDevice)
		{
			qpdManager.DeleteDB(airDevice.QpdTempFileName);
		}

		/// <summary>
		/// Each SendStringToExecute call queues one answer for the next prompt of the command.
		/// AutoCAD runs the queue after control returns, so the order of these calls is the order
		/// of the prompts. The fixed 0 fills the prompt between installation mode and airflow.
		/// </summary>
		private void BelviLixCommandLineOutdoorTerminalDevice(AirDevice airDevice, string devUserCode)
		{
			int insMode = InstallationDefToInstallationMode(airDevice.InstallationDefinition);
			int collarLength = airDevice.GetCollarLengthFromQmodelParams();

			Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIOUTX\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false,
				false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(insMode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute((0) + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
				airDevice.GetSelectedVariant().AirFlow + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLength + "\n", false, false, false);
		}

		/// <summary>
		/// Same prompt sequence as the outdoor variant, started with the supply command.
		/// </summary>
		private void BelviLixCommandLineSupplyTerminalDevice(AirDevice airDevice, string devUserCode)
		{
			int insMode = InstallationDefToInstallationMode(airDevice.InstallationDefinition);
			int collarLength = airDevice.GetCollarLengthFromQmodelParams();

			Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIDSUX\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false,
				false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(insMode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute((0) + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
				airDevice.GetSelectedVariant().AirFlow + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLength + "\n", false, false, false);
		}

		/// <summary>
		/// Same prompt sequence, started with the extract command.
		/// </summary>
		private void BelviLixCommandLineExtractTerminalDevice(AirDevice airDevice, string devUserCode)
		{
			int insMode = InstallationDefToInstallationMode(airDevice.InstallationDefinition);
			int collarLength = airDevice.GetCollarLengthFromQmodelParams();

			Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIDEXX\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false,
				false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(insMode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute((0) + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
				airDevice.GetSelectedVariant().AirFlow + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLength + "\n", false, false, false);
		}

		/// <summary>
		/// Same prompt sequence, started with the exhaust command.
		/// </summary>
		private void BelviLixCommandLineExhaustTerminalDevice(AirDevice airDevice, string devUserCode)
		{
			int insMode = InstallationDefToInstallationMode(airDevice.InstallationDefinition);
			int collarLength = airDevice.GetCollarLengthFromQmodelParams();

			Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIDETX\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(insMode + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute((0) + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
				airDevice.GetSelectedVariant().AirFlow + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLength + "\n", false, false, false);
		}

		/// <summary>
		/// Other duct components need only the product id and user code.
		/// </summary>
		private void BelviLixCommandLineOtherDuctComponent(AirDevice airDevice, string devUserCode)
		{
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIOTHX\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
			Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
		}

		/// <summary>
		/// Classes not listed here queue no command.
		/// </summary>
		private void BelviLixCommandLine(AirDevice airDevice, string selectedVariantUserCode)
		{
			switch (airDevice.Class)
			{
				case "dOutdoorType":
					BelviLixCommandLineOutdoorTerminalDevice(airDevice, selectedVariantUserCode);
					break;
				case "dSupplyType":
					BelviLixCommandLineSupplyTerminalDevice(airDevice, selectedVariantUserCode);
					break;
				case "dExtractType":
					BelviLixCommandLineExtractTerminalDevice(airDevice, selectedVariantUserCode);
					break;
				case "dExhaustType":
					BelviLixCommandLineExhaustTerminalDevice(airDevice, selectedVariantUserCode);
					break;
				case "dOtherComponentType":
					BelviLixCommandLineOtherDuctComponent(airDevice, selectedVariantUserCode);
					break;
			}
		}

		/// <summary>
		/// Only the first character of the definition decides: C gives 0, W 10, F 20, S 30, and any
		/// other letter 0.
		/// </summary>
		private int InstallationDefToInstallationMode(string installationDef)
		{
			switch (installationDef[0])
			{
				case 'C':
					return 0;
				case 'W':
					return 10;
				case 'F':
					return 20;
				case 'S':
					return 30;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Each visible property is written to the next free user variable, numbered from 0, as
		/// "name : value", or as the value alone when the name is empty. Hidden items do not use an
		/// index.
		/// </summary>
		private void InsertAdditionalProperties(AirDevice airDevice, string handle)
		{
			const int MAX_USERVAR_LEN = 61;
			if (airDevice.GetSelectedVariant().AdditionalProperties != null)
			{
				int userVarIndex = 0;
				foreach (KeyValueItem item in airDevice.GetSelectedVariant().AdditionalProperties)
				{
					if (item.Visible)
					{
						string varStr = item.Value;
						if (item.Item.Length > 0)
						{
							varStr = item.Item + " : " + item.Value;
						}

						if (varStr.Length > MAX_USERVAR_LEN && item.Item.Length > 0)
						{
							// Attempt to shorten item name
							int valLen = item.Value.Length;
							// Example: a 22-character name with a 45-character value makes 70
							// characters, over 61. maxNameLen is then 61 − 45 − 6 = 10, and 10
							// characters plus "... : " plus the value make exactly 61.
							int maxNameLen = MAX_USERVAR_LEN - valLen - 6;
							string itemName = item.Item;
							if (maxNameLen < 1)
							{
								maxNameLen = 1;
							}
							// A name that makes the text too long has at least maxNameLen
							// characters, so Substring does not throw. An empty name is not cut.
							varStr = itemName.Substring(0, maxNameLen) + "... : " + item.Value;
						}

						magiCom.SetPartAttribute(handle,
							string.Format("/part/UserVar[{0}]", userVarIndex), varStr);
						++userVarIndex;
					}
				}
			}
		}

		/// <summary>
		/// Adds the device to the project and queues the matching BelviLix insert command. A
		/// variant id is passed only when the device has no existing database. In that case the
		/// variant size index used by the command prompts is also looked up. The stream is used in
		/// place of the temp file when present. The product code is returned before the queued
		/// command runs.
		/// </summary>
		private string McCommandLineInsert(AirDevice airDevice)
		{
			var userCode = airDevice.GetSelectedVariantUserCode();
			string variantId = null;
			if (airDevice.DatabaseExistent == null || !(bool)airDevice.DatabaseExistent)
			{
				variantId = airDevice.GetSelectedVariantId();
			}

			int retVal = 0;
			// Either call's return code other than 0 raises the failure below.
			if (airDevice.QpdMemoryStream != null)
			{
				retVal = magiCom.AddDeviceToBelviLixProject(airDevice.QpdMemoryStream, airDevice.Class, userCode,
					airDevice.ID, variantId);
			}
			else
			{
				retVal = magiCom.AddDeviceToBelviLixProject(airDevice.QpdTempFileName, airDevice.Class, userCode,
					airDevice.ID, variantId);
			}

			if (retVal != 0)
			{
				throw new Exception(string.Empty);
			}

			if (variantId != null)
			{
				airDevice.VariantSizeIndex = magiCom.FindVariantSizeIndexFromFamily(airDevice.Class, airDevice.ID,
					airDevice.GetSelectedVariantId());
			}

			BelviLixCommandLine(airDevice, userCode);
			return airDevice.GetSelectedVariantProductCodeAll();
		}

		/// <summary>
		/// Returns true without any dialog when the newer view is configured. Otherwise it shows
		/// the modal view with the ventilation, piping and drainage systems. Only a true dialog
		/// result counts as confirmation, so closing the dialog cancels.
		/// </summary>
		private bool ShowInsertProductsView(AirDevice airDevice, PlatformSettings settings, List<BelviLixProjectSystem> preSelectedSystems, InsertProductsViewConfig viewConfig = null)
		{
			if (CustomerData.CustomerSpecificData.UseNewInsertProductsView)
			{
				return true;
			}
			InsertProductsView ipView = new InsertProductsView(new InsertProductsViewModel(
				new List<AirDevice> { airDevice },
				AutoCadSystemsService.GetVentilationSystems(),
				AutoCadSystemsService.GetPipingHeatingAndCoolingSystems(),
				 true,
				preSelectedSystems,
				settings,
				viewConfig,
				AutoCadSystemsService.GetDrainageSystems()));
			var dialogResult = ipView.ShowDialog();
			return dialogResult == true;
		}
	}
}
