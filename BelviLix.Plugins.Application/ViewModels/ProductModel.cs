/*
 * Presents one product row for editing through data binding, backed either by a placed
 * ProductInstance (Instance) or, when Instance is null, by the currently selected variant of the
 * catalogue product (Product). Nearly every property reads and writes Instance when it is set and
 * falls back to Product.GetSelectedVariant() otherwise. Airflow is stored in liters per second and
 * converted to and from the unit in Settings. Several list getters (SystemsByType and the four
 * pipe-system lists) filter Systems or PipingSystems and, as a side effect, assign a default
 * selection through GetSelectedSystem, which prefers entries in PreSelectedSystems. The static
 * AllProductsModels list lets a user-code change reach every model whose instance shares the same
 * FamilyId. Product and Systems are dereferenced without null checks, so both must be assigned
 * before bound properties are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welvidor.WPFAPI;
using Welvidor.WPFAPI.ViewModels;
using BelviLix.Plugins.Ventilation;
using BelviLix.Plugins;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Converters;
using static MagiDefines;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Spaces;
using System.Windows.Controls;
using BelviLix.Plugins.Models.Ventilation;
using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.Application.ViewModels
{
    /// <summary>
    /// Only some setters raise NotifyPropertyChanged: SelectedVariant (for Airflow), UserCode (on
    /// family members), SelectedSystem and the four pipe-system selections. The others, including
    /// SelectedDrainageSystem and the symbol properties, change state without notifying.
    /// </summary>
    public class ProductModel : VMBase
    {
        /// <summary>
        /// Shared by every ProductModel and filled by the caller; the UserCode setter searches it
        /// for models of the same family, and when it is null no propagation happens.
        /// </summary>
        public static List<ProductModel> AllProductsModels;
        public static bool IsAutoCad { get; set; }

        /// <summary>
        /// When null, Airflow is passed through as raw liters per second; otherwise
        /// AirFlowUnit.Value selects the display unit used in both directions.
        /// </summary>
        public PlatformSettings Settings { get; set; }
        /// <summary>
        /// A non-null Instance routes most properties to the placed object and also locks the
        /// variant combo and height editing.
        /// </summary>
        public ProductInstance Instance { get; set; }
        public ProductInstance OrigInstance { get; set; }
        public AirDevice Product { get; set; }
        public string ProductCode { get; set; }
        public string VariantCode { get; set; }
        public string OrigVariantCode { get; set; }
        public List<AirDeviceVariant> Variants  { get { return Product.Variants; } }

        /// <summary>
        /// Selection on the variant side is kept as a string flag, "1" for the selected variant and
        /// "" for all others.
        /// </summary>
        public ProductVariant SelectedVariant
        {
            get 
            {
                if(Instance != null)
                {
                    // Matches on variant ID against the instance's VariantId, so the result is
                    // null when no variant has that ID.
                    return Product.Variants.Find(vari => vari.ID == Instance.VariantId);
                }
                return Product.GetSelectedVariant();
            }
            set 
            {
                // The setter matches by ProductCode, not ID; a value with no matching variant
                // leaves the selection unchanged and raises nothing.
                AirDeviceVariant variant = Product.Variants.Find(vari => vari.ProductCode == value.ProductCode);
                if (variant != null)
                {
                    // Clearing every flag before setting one keeps exactly one selected variant;
                    // Airflow is notified because its getter reads the selected variant.
                    Product.Variants.ForEach(vari => vari.Selected = "");
                    variant.Selected = "1";
                    NotifyPropertyChanged("Airflow");
                }
            }
        }

        /// <summary>
        /// Locked for placed instances; otherwise enabled only when there is a real choice, so a
        /// product with one variant gives false.
        /// </summary>
        public bool VariantComboEnabled
        {
            get 
            {
                if(Instance != null)
                {
                    return false;
                }
                return Product.Variants.Count > 1;
            }

        }

        public string SpaceName { get; set; }
        public string OperationType { get; set; }

        /// <summary>
        /// Without an instance the getter gives false and the setter discards the value.
        /// </summary>
        public bool OperationWanted 
        {
            get 
            {
                return Instance?.CanExecuteOperation ?? false;
            }
            set 
            {
                if (Instance != null)
                    Instance.CanExecuteOperation = value;
            }    
        }

        

        /// <summary>
        /// The getter returns the instance's airflow when Instance is an AirDeviceInstance, else
        /// the selected variant's, converted from liters per second when Settings is present; with
        /// Settings null, a stored 25 is shown as 25.
        /// </summary>
        public float Airflow
        {
            get 
            {
                // A null Instance or one of another type fails this test and falls through to the
                // variant branch.
                if (Instance is AirDeviceInstance)
                {
                    AirDeviceInstance inst = Instance as AirDeviceInstance;

                    if(Settings == null)
                    {
                        return (float)inst.AirFlow;
                    }
                    else
                    {
                        return UnitConverter.LitersPerSecondToTargetUnit((float)inst.AirFlow, Settings.AirFlowUnit.Value);
                    }
                }
                else
                {
                    if(Settings == null)
                    {
                        return Product.Variants[Product.GetSelectedVariantIndex()].AirFlow;
                    }
                    else
                    {
                        return UnitConverter.LitersPerSecondToTargetUnit(Product.GetSelectedVariant().AirFlow, Settings.AirFlowUnit.Value);
                    }
                }
            }
            set 
            {
                // The incoming value is in the display unit, so it is converted back to liters per
                // second before storing; with Settings null, setting 25 stores 25 as is.
                float litersPerSecond = value;
                if (Settings != null)
                {
                    litersPerSecond = UnitConverter.UnitToLitersPerSecond(value, Settings.AirFlowUnit.Value);
                }
                
                // Same type test as the getter, so reads and writes always hit the same object.
                if (Instance is AirDeviceInstance)
                {
                    (Instance as AirDeviceInstance).AirFlow = litersPerSecond;
                }
                else
                {
                    Product.GetSelectedVariant().AirFlow = litersPerSecond;
                }
            }
            
        }

        /// <summary>
        /// The getter reads the instance's code when placed, otherwise the selected variant's.
        /// </summary>
        public string UserCode 
        {
            get
            {
                if(Instance != null)
                {
                    return Instance.UserCode;
                }
                return Product.GetSelectedVariant().UserCode;
            }
            set 
            {
                if (Instance != null)
                {
                    Instance.UserCode = value;
                    // update also products that are connected to same family but not added to model
                    if (AllProductsModels != null)
                    {
                        // currrent instance is also included so we will also(again) set its user code
                        List< ProductModel > prdModels = AllProductsModels.FindAll(model => model.Instance != null && model.Instance.FamilyId == Instance.FamilyId);
                        // Every matched model gets the same code and raises its own UserCode
                        // notification, so bound rows for sibling instances refresh too; when
                        // AllProductsModels is null, not even the current model is notified.
                        foreach(ProductModel prd in prdModels)
                        {
                            prd.Instance.UserCode = Instance.UserCode;
                            prd.NotifyPropertyChanged("UserCode");
                        }
                    }
                }
                else
                {
                    // Without an instance only the selected variant changes, and no notification
                    // is raised.
                    Product.GetSelectedVariant().UserCode = value;
                } 
            }
        }

        /// <summary>
        /// False only for a placed instance whose Operation is REMOVE; catalogue rows and all other
        /// operations allow editing.
        /// </summary>
        public bool UserCodeEnabled
        {
            get
            {
                if(Instance != null)
                {
                    if(Instance.Operation == ProductInstance.OperationType.REMOVE)
                    {
                        return false;
                    }
                    else 
                    {
                        return true;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Read from a ClimateBeamInstance when placed, else from a ClimateBeamVariant or
        /// FanCoilVariant, and 0 for any other variant. Math.Round uses round-half-to-even, so
        /// 1234.5 gives 1234 and 1234.6 gives 1235.
        /// </summary>
        public double CoolingPower
        {

            get
            {
                if (Instance is ClimateBeamInstance)
                {
                    return Math.Round((Instance as ClimateBeamInstance).CoolingPower);
                }
                else
                {
                    AirDeviceVariant variant = Product.GetSelectedVariant();
                    if(variant is ClimateBeamVariant)
                    {
                        return Math.Round((variant as ClimateBeamVariant).CoolingPower);
                    }
                    else if(variant is FanCoilVariant)
                    {
                        return Math.Round((variant as FanCoilVariant).CoolingPower);
                    }
                }

                return 0;
            }

            // Writes only ClimateBeam targets: both the instance and the selected variant can be
            // updated in one call, and a FanCoilVariant value is not changed here.
            set
            {

                if (Instance is ClimateBeamInstance)
                {
                    (Instance as ClimateBeamInstance).CoolingPower = value;
                }
                AirDeviceVariant variant = Product.GetSelectedVariant();
                if (variant is ClimateBeamVariant)
                {
                    (variant as ClimateBeamVariant).CoolingPower = value;
                }
            }

        }

        /// <summary>
        /// Same sources as CoolingPower, but the ClimateBeamInstance value is returned unrounded
        /// while variant values are rounded.
        /// </summary>
        public double HeatingPower
        {

            get
            {
                if (Instance is ClimateBeamInstance)
                {
                    return (Instance as ClimateBeamInstance).HeatingPower;
                }
                else
                {
                    AirDeviceVariant variant = Product.GetSelectedVariant();
                    if (variant is ClimateBeamVariant)
                    {
                        return Math.Round((variant as ClimateBeamVariant).HeatingPower);
                    }
                    else if (variant is FanCoilVariant)
                    {
                        return Math.Round((variant as FanCoilVariant).HeatingPower);
                    }
                }

                return 0;
            }

            set
            {

                if (Instance is ClimateBeamInstance)
                {
                    (Instance as ClimateBeamInstance).HeatingPower = value;
                }
                AirDeviceVariant variant = Product.GetSelectedVariant();
                if (variant is ClimateBeamVariant)
                {
                    (variant as ClimateBeamVariant).HeatingPower = value;
                }
            }

        }

        /// <summary>
        /// For a placed instance the value is Position.Z scaled by 1000, so Z 2.5 reads as 2500;
        /// for a catalogue row it is the variant's Offset unscaled.
        /// </summary>
        public float HeightLevel 
        { 
            get 
            {
                if (Instance != null)
                {
                    return (float)(Instance.Position.Z * 1000);
                }
                else
                {
                    return Product.GetSelectedVariant().Offset;
                }
            }
            set 
            {
                if (Instance != null)
                {
                    // Point3D is a struct, so a new point is built that keeps X and Y and divides
                    // the value back by 1000, giving 2500 → 2.5.
                    Instance.Position = new System.Windows.Media.Media3D.Point3D(Instance.Position.X, Instance.Position.Y, value / 1000);
                }
                else
                {
                    Product.GetSelectedVariant().Offset = value;
                }
            }
        } 

        /// <summary>
        /// Source list that SelectedSystem searches by ID and that SystemsByType filters by type.
        /// </summary>
        public List<BelviLixProjectSystem> Systems { get; set; }
        /// <summary>
        /// When set, GetSelectedSystem prefers these over the first list entry; null entries inside
        /// it are skipped.
        /// </summary>
        public List<BelviLixProjectSystem> PreSelectedSystems { get; set; }
        /// <summary>
        /// Builds the choices for the product's Class: undefined-type systems first, then those of
        /// each wanted type in that order. A Class not listed gets only undefined-type systems.
        /// Example: Class "dSupplyType" with Systems [A undefined, B supply, C extract] gives [A,
        /// B], and if nothing is selected yet, SelectedSystem becomes A.
        /// </summary>
        public List<BelviLixProjectSystem> SystemsByType { get {
                bool pipeSystemWanted = false;
                bool suppPipeOnCreate = false;
                List<EWA_SystemType> wantedTypes = new List<EWA_SystemType> { EWA_SystemType.ESTP_UNDEFINED };
                switch (Product.Class)
                {
                    case "dSupplyType":
                        wantedTypes.Add(EWA_SystemType.ESTP_SUPPLY);
                        break;
                    case "dExtractType":
                        wantedTypes.Add(EWA_SystemType.ESTP_EXTRACT);
                        break;
                    case "dExhaustType":
                        wantedTypes.Add(EWA_SystemType.ESTP_EXHAUST);
                        break;
                    case "dOutdoorType":
                        wantedTypes.Add(EWA_SystemType.ESTP_OUTDOOR);
                        break;
                    case "CoolingBeamType":
                        wantedTypes.Add(EWA_SystemType.ESTP_SUPPLY);
                        wantedTypes.Add(EWA_SystemType.ESTP_EXTRACT);
                        pipeSystemWanted = true;
                        suppPipeOnCreate = true;
                        break;
                    case "FancoilUnitType":
                        wantedTypes.Add(EWA_SystemType.ESTP_SUPPLY);
                        suppPipeOnCreate = true;
                        break;
                    case "dFireDamperType":
                    case "dFlowDamperType":
                    // These classes return a single dummy system before the default-selection
                    // step, so reading the list never assigns SelectedSystem for them.
                    case "dSilencerType":
                        // damper is always under default system
                        return new List<BelviLixProjectSystem>() { BelviLixProjectSystem.DummySystem("", EWA_SystemType.ESTP_UNDEFINED, Utils.PipeSystemType.PIPESYSTEM_PIPE_TAG) };                       
                }

                List<BelviLixProjectSystem> systems = new List<BelviLixProjectSystem>();
                foreach (EWA_SystemType systemType in wantedTypes)
                {
                    // Order follows wantedTypes and then the order within Systems, which decides
                    // what systems.First() picks below.
                    systems.AddRange(Systems.FindAll(sys => sys.SystemTypeID == systemType));
                }

                // Only cooling beams get the dummy pipe entry, appended last so it never wins the
                // systems.First() fallback.
                if (pipeSystemWanted)
                {
                    systems.Add(BelviLixProjectSystem.DummySystem("", EWA_SystemType.ESTP_UNDEFINED, Utils.PipeSystemType.PIPESYSTEM_PIPE_TAG));
                }

                // if empty system pipe
                if(SelectedSystem == null && systems.Any())
                {
                    // Reading the list writes a selection into the instance or variant and raises
                    // SelectedSystem; cooling beams and fan coils go through GetSelectedSystem so
                    // a preselected system can win over the first entry.
                    SelectedSystem = suppPipeOnCreate ? GetSelectedSystem(systems, PluginSystemTypes.UNDEFINED) : systems.First();
                }
                
                return systems;
            } 
        }

        /// <summary>
        /// Returns chilled-water-supply or undefined supply pipe systems only when CoolingPower
        /// &gt; 0, else an empty list. Each read reassigns SelectedCoolingSystem from
        /// GetSelectedSystem, which gives null for an empty filtered list.
        /// </summary>
        public List<BelviLixProjectSystem> SupplyCoolingSystems { 
            get {
                List<BelviLixProjectSystem> pipingSystems = PipingSystems.FindAll(sys => sys.SystemTypeID == EWA_SystemType.ESTP_PIPE);
                List<BelviLixProjectSystem> coolingSystems = new List<BelviLixProjectSystem>();
                if (CoolingPower > 0)
                {
                    coolingSystems = pipingSystems.FindAll(sys => sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_CHILLEDWATER_SUPPLY || sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_UNDEFINED);
                    SelectedCoolingSystem = GetSelectedSystem(coolingSystems, PluginSystemTypes.SUPPLY_COOLING);
                }
                return coolingSystems;
            }
        }

        /// <summary>
        /// Heating counterpart of SupplyCoolingSystems: hot-water-supply or undefined pipe types,
        /// gated on HeatingPower &gt; 0, and each read reassigns SelectedHeatingSystem.
        /// </summary>
        public List<BelviLixProjectSystem> SupplyHeatingSystems
        {
            get
            {
                List<BelviLixProjectSystem> pipingSystems = PipingSystems.FindAll(sys => sys.SystemTypeID == EWA_SystemType.ESTP_PIPE);
                List<BelviLixProjectSystem> heatingSystems = new List<BelviLixProjectSystem>();
                if (HeatingPower > 0)
                {
                    heatingSystems = pipingSystems.FindAll(sys => sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_HOTWATER_SUPPLY || sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_UNDEFINED);
                    SelectedHeatingSystem = GetSelectedSystem(heatingSystems, PluginSystemTypes.SUPPLY_HEATING);
                }
                return heatingSystems;
            }
        }

        public List<BelviLixProjectSystem> ReturnCoolingSystems
        {
            get
            {
                List<BelviLixProjectSystem> pipingSystems = PipingSystems.FindAll(sys => sys.SystemTypeID == EWA_SystemType.ESTP_PIPE_RETURN);
                List<BelviLixProjectSystem> coolingSystems = new List<BelviLixProjectSystem>();
                // The Any() test means that with no return pipe systems the current return
                // selection is left alone, instead of being reset to the null that
                // GetSelectedSystem would give for an empty list.
                if (pipingSystems.Any() && CoolingPower > 0)
                {
                    coolingSystems = pipingSystems.FindAll(sys => sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_CHILLEDWATER_SUPPLY || sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_UNDEFINED);
                    SelectedCoolingRetSystem = GetSelectedSystem(coolingSystems, PluginSystemTypes.RETURN_COOLING);
                }
                return coolingSystems;
            }
        }

        public List<BelviLixProjectSystem> ReturnHeatingSystems
        {
            get
            {
                List<BelviLixProjectSystem> pipingSystems = PipingSystems.FindAll(sys => sys.SystemTypeID == EWA_SystemType.ESTP_PIPE_RETURN);
                List<BelviLixProjectSystem> heatingSystems = new List<BelviLixProjectSystem>();
                // Same guard as for the cooling return list: with no return pipe systems,
                // SelectedHeatingRetSystem is not touched.
                if (pipingSystems.Any() && HeatingPower > 0)
                {
                    heatingSystems = pipingSystems.FindAll(sys => sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_HOTWATER_SUPPLY || sys.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_UNDEFINED);
                    SelectedHeatingRetSystem = GetSelectedSystem(heatingSystems, PluginSystemTypes.RETURN_HEATING);
                }
                return heatingSystems;
            }
        }
        
        /// <summary>
        /// Fan coils are excluded even when they report cooling power; a climate beam variant with
        /// CoolingPower 800 gives true, a fan coil with 800 gives false.
        /// </summary>
        public bool IsCoolingDevice
        {
            get
            {
                return CoolingPower > 0 && !(Product is FanCoil);
            }
        }

        public bool IsHeatingDevice
        {
            get
            {
                return HeatingPower > 0 && !(Product is FanCoil);
            }
        }

        /// <summary>
        /// True only for a FanCoil product whose selected variant is a FanCoilVariant with its
        /// cooling feature; a FanCoil whose variant has another type gives false.
        /// </summary>
        public bool HasDrainage
        {
            get
            {
                if (!(Product is FanCoil))
                {
                    return false;
                }

                FanCoilVariant variant = Product.GetSelectedVariant() as FanCoilVariant;
                return variant != null ? variant.HasCoolingFeature() : false;
            }
        }
        
        /// <summary>
        /// Starts empty so the pipe-system getters filter an empty list instead of null until the
        /// caller fills it.
        /// </summary>
        public List<BelviLixProjectSystem> PipingSystems { get; set; } = new List<BelviLixProjectSystem>();

        /// <summary>
        /// Searched only by SelectedDrainageSystem; an empty list makes that getter return null.
        /// </summary>
        public List<BelviLixProjectSystem> DrainageSystems { get; set; } = new List<BelviLixProjectSystem>();


        public bool HeightLevelReadOnly
        {
            get 
            {
                if(Instance != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The getter looks the stored ID up in Systems and returns null when no ID is stored or
        /// none matches; an empty variant ID counts as none.
        /// </summary>
        public BelviLixProjectSystem SelectedSystem 
        {
            get 
            {
                if(Instance != null)
                {
                    if(Instance.SystemId != null)
                    {
                        return Systems.Find(system => system.ID.Equals(Instance.SystemId));
                    }
                    else
                    {
                        return null;
                    }
                }
                string systemID = Product.GetSelectedVariant().SystemId;
                if (!string.IsNullOrEmpty(systemID))
                {
                    return Systems.Find(system => system.ID.Equals(systemID));
                }
                return null;
            }
            // The value must be non-null because its ID is read; the ID goes to the instance when
            // placed, else to the selected variant.
            set 
            {
                if (Instance != null)
                {
                    Instance.SystemId = value.ID;
                }
                else
                {
                    Product.GetSelectedVariant().SystemId = value.ID;
                }
                NotifyPropertyChanged("SelectedSystem");
            }
        } 

        /// <summary>
        /// A placed instance that is not a ClimateBeamInstance always reads null here; catalogue
        /// rows read the cooling supply field of a ClimateBeamVariant or FanCoilVariant.
        /// </summary>
        public BelviLixProjectSystem SelectedCoolingSystem
        {
            get
            {
                if (Instance != null)
                {
                    if (Instance is ClimateBeamInstance)
                        return (Instance as ClimateBeamInstance).CoolingSystem;
                    else
                        return null;
                }
                else
                {
                    return GetSelectedPipeSystem(EWA_SystemType.ESTP_PIPE, true);
                }
            }
            // Any Instance that is not a ClimateBeamInstance, null included, sends the value to
            // the selected variant through SetSelectedPipeSystem.
            set
            {
                if (Instance is ClimateBeamInstance)
                {
                    (Instance as ClimateBeamInstance).CoolingSystem = value;
                }
                else
                {
                    SetSelectedPipeSystem(value, EWA_SystemType.ESTP_PIPE, true);
                }
                NotifyPropertyChanged("SelectedCoolingSystem");
            }
        }

        /// <summary>
        /// Same routing as SelectedCoolingSystem, using the cooling return fields of the instance
        /// or variant.
        /// </summary>
        public BelviLixProjectSystem SelectedCoolingRetSystem
        {
            get
            {
                if (Instance != null)
                {
                    if (Instance is ClimateBeamInstance)
                        return (Instance as ClimateBeamInstance).CoolinRetSystem;
                    else
                        return null;
                }
                else
                {
                    return GetSelectedPipeSystem(EWA_SystemType.ESTP_PIPE_RETURN, true);
                }
            }
            set
            {
                if (Instance is ClimateBeamInstance)
                {
                    (Instance as ClimateBeamInstance).CoolinRetSystem = value;
                }
                else
                {
                    SetSelectedPipeSystem(value, EWA_SystemType.ESTP_PIPE_RETURN, true);
                }
                NotifyPropertyChanged("SelectedCoolingRetSystem");
            }
        }

        /// <summary>
        /// Same routing as SelectedCoolingSystem, using the heating supply fields.
        /// </summary>
        public BelviLixProjectSystem SelectedHeatingSystem
        {
            get
            {
                if (Instance != null)
                {
                    if (Instance is ClimateBeamInstance)
                        return (Instance as ClimateBeamInstance).HeatingSystem;
                    else
                        return null;
                }
                else
                {
                    return GetSelectedPipeSystem(EWA_SystemType.ESTP_PIPE, false);
                }
            }
            set
            {
                if (Instance is ClimateBeamInstance)
                {
                    (Instance as ClimateBeamInstance).HeatingSystem = value;
                }
                else
                {
                    SetSelectedPipeSystem(value, EWA_SystemType.ESTP_PIPE, false);
                }
                NotifyPropertyChanged("SelectedHeatingSystem");
            }
        }

        /// <summary>
        /// Same routing as SelectedCoolingSystem, using the heating return fields.
        /// </summary>
        public BelviLixProjectSystem SelectedHeatingRetSystem
        {
            get
            {
                if (Instance != null)
                {
                    if (Instance is ClimateBeamInstance)
                        return (Instance as ClimateBeamInstance).HeatingRetSystem;
                    else
                        return null;
                }
                else
                {
                    return GetSelectedPipeSystem(EWA_SystemType.ESTP_PIPE_RETURN, false);
                }
            }
            set
            {
                if (Instance is ClimateBeamInstance)
                {
                    (Instance as ClimateBeamInstance).HeatingRetSystem = value;
                }
                else
                {
                    SetSelectedPipeSystem(value, EWA_SystemType.ESTP_PIPE_RETURN, false);
                }
                NotifyPropertyChanged("SelectedHeatingRetSystem");
            }
        }
        
        
        /// <summary>
        /// Always reads and writes the selected variant, even when an instance is placed, and the
        /// setter raises no notification.
        /// </summary>
        public BelviLixProjectSystem SelectedDrainageSystem
        {
            get
            {
                string systemID = Product.GetSelectedVariant().DrainageSystemId;
                if (!string.IsNullOrEmpty(systemID))
                {
                    return DrainageSystems.Find(system => system.ID == systemID);
                }
                return null;
            }
            set
            {
                Product.GetSelectedVariant().DrainageSystemId = value.ID;
            }
        }

        public bool SystemsComboEnabled { get; set; }

        /// <summary>
        /// With an instance, the product must allow symbol selection and the instance must be in
        /// CREATE operation; catalogue rows need only AllowSymbolSelection.
        /// </summary>
        public bool SymbolButtonEnabled
        {
            get
            {
                if (Product.Class == "CoolingBeamType")
                    return false; // cooling beam has dynamic symbol and it cannot be selected

                if (Instance == null)
                {
                    return Product.AllowSymbolSelection;
                }
                else
                {
                    return Product.AllowSymbolSelection && Instance.Operation == ProductInstance.OperationType.CREATE;
                }
            }
        }

        /// <summary>
        /// Limited to the four air-flow classes and CoolingBeamType, with the same
        /// AllowSymbolSelection and CREATE rule as the symbol button, so a cooling beam can enable
        /// this button while SymbolButtonEnabled is false.
        /// </summary>
        public bool ArrowSymbolButtonEnabled
        {
            get
            {
                if ((Product.Class == "dSupplyType" || Product.Class == "dExtractType" || Product.Class == "dExhaustType" || Product.Class == "dOutdoorType" || Product.Class == "CoolingBeamType"))
                {
                    if (Instance == null)
                        return Product.AllowSymbolSelection;
                    else
                        return Product.AllowSymbolSelection && Instance.Operation == ProductInstance.OperationType.CREATE;
                }

                return false;
            }
        }

        /// <summary>
        /// This and the symbol properties below pass straight through to Product, so changes land
        /// on the shared Product object and raise no notification.
        /// </summary>
        public string SymbolId 
        {
            get
            {
                return Product.SymbolId;
            }
            set
            {
                Product.SymbolId = value;
            }
        }

        public string Symbol2dRfaFilename
        {
            get
            {
                return Product.Symbol2dRfaFilename;
            }
            set
            {
                Product.Symbol2dRfaFilename = value;
            }
        }
        public string SymboSeriesId
        {
            get
            {
                return Product.SymbolSeriesId;
            }
            set
            {
                Product.SymbolSeriesId = value;
            }
        }

        public string AirflowArrowSymbolId
        {
            get
            {
                return Product.AirflowArrowSymbolId;
            }
            set
            {
                Product.AirflowArrowSymbolId = value;
            }
        }

        /// <summary>
        /// Returns the same array reference held by Product; callers share it rather than getting a
        /// copy.
        /// </summary>
        public byte[] SymbolModelData
        {
            get
            {
                return Product.SymbolModelData;
            }
            set
            {
                Product.SymbolModelData = value;
            }
        }

        public int SymbolSize
        {
            get
            {
                return Product.SymbolSize;
            }
            set
            {
                Product.SymbolSize = value;
            }
        }

        /// <summary>
        /// The same Class string that SystemsByType and the symbol button rules switch on.
        /// </summary>
        public string ClassName
        {
            get
            {
                return Product.Class;
            }
        }

        /// <summary>
        /// Null for catalogue rows, since only a placed instance has a mark.
        /// </summary>
        public string Mark
        {
            get
            {
                return Instance?.Mark;
            }
        }

        /// <summary>
        /// The outer loop runs over systems, so the first candidate in list order that matches any
        /// preselected entry wins; UNDEFINED accepts any plugin type. Example: systems [A, B] and
        /// preselected [B as SUPPLY_COOLING] give B for SUPPLY_COOLING but A for SUPPLY_HEATING.
        /// The result is null only when systems is empty.
        /// </summary>
        private BelviLixProjectSystem GetSelectedSystem(List<BelviLixProjectSystem> systems, PluginSystemTypes sysType = PluginSystemTypes.UNDEFINED)
        {
            if (PreSelectedSystems == null)
            {
                return systems.Count > 0 ? systems.First() : null;
            }
            else
            {
                foreach (BelviLixProjectSystem sys in systems)
                {
                    foreach (BelviLixProjectSystem preSelSys in PreSelectedSystems)
                    {
                        // preselect system pipe by ID and type
                        if (preSelSys != null && sys.ID == preSelSys.ID)
                        {
                            if (sysType == PluginSystemTypes.UNDEFINED || preSelSys.PluginSystemType == sysType)
                            {
                                return sys;
                            }
                        }
                    }
                }
            }

            return systems.FirstOrDefault();
        }

        /// <summary>
        /// Maps the system type and the cooling flag to one of four stored systems on a
        /// ClimateBeamVariant or a FanCoilVariant. A climate beam is checked first; any other
        /// variant type or system type gives null.
        /// </summary>
        private BelviLixProjectSystem GetSelectedPipeSystem(EWA_SystemType sysType, bool cooling)
        {
            ClimateBeamVariant coolingBeamvariant = Product.GetSelectedVariant() as ClimateBeamVariant;
            if (coolingBeamvariant != null)
            {
                switch (sysType)
                {
                    case EWA_SystemType.ESTP_PIPE:
                        return cooling ? coolingBeamvariant.CoolingSystem : coolingBeamvariant.HeatingSystem;
                    case EWA_SystemType.ESTP_PIPE_RETURN:
                        return cooling ? coolingBeamvariant.CoolingRetSystem : coolingBeamvariant.HeatingRetSystem;
                    default:
                        break;
                }
            }

            // if fan coil
            FanCoilVariant fanCoilVariant = Product.GetSelectedVariant() as FanCoilVariant;
            if(fanCoilVariant != null)
            {
                switch (sysType)
                {
                    case EWA_SystemType.ESTP_PIPE:
                        return cooling ? fanCoilVariant.CoolingSupplySystem : fanCoilVariant.HeatingSupplySystem;
                    case EWA_SystemType.ESTP_PIPE_RETURN:
                        return cooling ? fanCoilVariant.CoolingReturnSystem : fanCoilVariant.HeatingReturnSystem;
                    default:
                        break;
                }
            }

            return null;
        }

        

        /// <summary>
        /// Mirror of GetSelectedPipeSystem that writes the same four fields; for other variant or
        /// system types the value is dropped without error.
        /// </summary>
        private void SetSelectedPipeSystem(BelviLixProjectSystem system, EWA_SystemType sysType, bool cooling)
        {
            ClimateBeamVariant coolingBeamVariant = Product.GetSelectedVariant() as ClimateBeamVariant;
            if (coolingBeamVariant != null)
            {
                switch (sysType)
                {
                    case EWA_SystemType.ESTP_PIPE:
                        if (cooling)
                            coolingBeamVariant.CoolingSystem = system;
                        else
                            coolingBeamVariant.HeatingSystem = system;
                        break;
                    case EWA_SystemType.ESTP_PIPE_RETURN:
                        if (cooling)
                            coolingBeamVariant.CoolingRetSystem = system;
                        else
                            coolingBeamVariant.HeatingRetSystem = system;
                        break;
                    default:
                        break;
                }
            }

            // if fan coil
            FanCoilVariant fanCoilVariant = Product.GetSelectedVariant() as FanCoilVariant;
            if (fanCoilVariant != null)
            {
                switch (sysType)
                {
                    case EWA_SystemType.ESTP_PIPE:
                        if (cooling)
                            fanCoilVariant.CoolingSupplySystem = system;
                        else
                            fanCoilVariant.HeatingSupplySystem = system;
                        break;
                    case EWA_SystemType.ESTP_PIPE_RETURN:
                        if (cooling)
                            fanCoilVariant.CoolingReturnSystem = system;
                        else
                            fanCoilVariant.HeatingReturnSystem = system;
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
