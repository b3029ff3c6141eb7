/*
 * Turns raw numeric antenna model and type codes into display names, and answers capability
 * questions from those codes and the firmware word. GetAntennaModel is the hub. The support and
 * PPS-trace checks compare a string against names it builds, so changing a name there changes what
 * those checks accept. PPS, firmware-upgrade, smart-battery and voltage answers depend mainly on
 * the model code. The firmware checks read only the low 16 bits of the firmware value.
 */
using System;

namespace RalroNex.Services.Utils
{
    public static class AntennaModels
    {
        /// <summary>
        /// Model codes that are compared against the uint model argument of every method.
        /// Declaration order is not numeric order.
        /// </summary>
        public enum AntennaModelType : uint
        {
            Undefined =       0,
            TunnelInspector = 18,
            EasyLocatorCore = 17,
            GD =              16,
            GX =              15,
            EasyLocatorProWideRangeHDR = 14,
            EasyLocatorProHDR =  12,
            EasyLocator =        11,
            EasyLocatorHDR =     10,
        }
      
        /// <summary>
        /// These type codes are read only when the model is GX. The TI750 member makes
        /// GetAntennaModel return "TI750" rather than a GX-prefixed name.
        /// </summary>
        public enum GxType : uint
        {
            Undefined = 0,

            GX80 = 41,
            GX160 = 42,
            GX450 = 44,
            GX750 = 46,
            GX600 = 47,
            TI750 = 48,
        }

        public enum GdType : uint
        {
            Undefined = 0,
            GD80_invalid = 1,
            GD80 = 50,
            GD160 = 51,
            GD600 = 52,
        }

        /// <summary>
        /// These codes are read only under the TunnelInspector model, so 48 means TI600 here even
        /// though GxType uses 48 for TI750.
        /// </summary>
        public enum TiType : uint
        {
            Undefined = 0,
            TI600 = 48,
            TI750 = 49,
        }

        public enum ElCoreType : uint
        {
            Undefined = 0,
            ElCore450 = 53,
        }

        /// <summary>
        /// Builds each known name with GetAntennaModel and compares with ordinal string equality,
        /// so a null or unknown string returns false. The GD80_invalid and GD80 entries both
        /// produce "GD80". GX with TI750 produces the same "TI750" as TunnelInspector with TI750.
        /// </summary>
        public static bool IsAntennaModelSupported(string antennaModel)
        {
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GX, (uint)GxType.GX80)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GX, (uint)GxType.GX160)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GX, (uint)GxType.GX450)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GX, (uint)GxType.GX750)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GX, (uint)GxType.GX600)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GX, (uint)GxType.TI750)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GD, (uint)GdType.GD80_invalid)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GD, (uint)GdType.GD80)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GD, (uint)GdType.GD160)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.GD, (uint)GdType.GD600)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.EasyLocatorCore, (uint)ElCoreType.ElCore450)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.TunnelInspector, (uint)TiType.TI600)) return true;
            if (antennaModel == GetAntennaModel((uint)AntennaModelType.TunnelInspector, (uint)TiType.TI750)) return true;
            return false;
        }

        /// <summary>
        /// Goes through the built name, so any pair whose name is in the list counts. For example,
        /// GD (16) with type 1 gives "GD80" and returns true, while an unlisted type gives a "#"
        /// name and returns false.
        /// </summary>
        public static bool IsAntennaModelSupported(uint model, uint type)
        {
            return IsAntennaModelSupported(GetAntennaModel(model, type));
        }
        public static bool IsAntennaModel(string antennaModel, uint model, uint type)
        {
            if (antennaModel == GetAntennaModel(model, type)) return true;
            return false;
        }

        /// <summary>
        /// Tests for "GD" anywhere in the name, so "GD#9" also returns true. For a null name the
        /// null-conditional yields null, and null &gt; -1 is false.
        /// </summary>
        public static bool IsGeoDrone(string antennaModel)
        {
            return antennaModel?.IndexOf("GD") > -1;
        }

        /// <summary>
        /// The answer depends on the model alone; type is not read.
        /// </summary>
        public static bool HasSmartBattery(uint model, uint type)
        {
            if (model == (uint)AntennaModelType.EasyLocatorCore)
                return true;

            return false;
        }

        public static bool EnablePpsMode(uint model, uint type, uint antennaFirmware)
        {
            // Only the low 16 bits of the firmware word are compared. A low part of 21303 enables
            // PPS and 21302 does not. Every other model returns false.
            uint antennaFwLow = antennaFirmware & 0xFFFF;
            if (model == (uint)AntennaModelType.EasyLocatorCore)
            {
                // EasyLocatorCore supports PPS on firmware newer than 21.3.2
                if (antennaFwLow > 21302)
                    return true;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Accepts EasyLocatorCore with any type code. The string overload accepts only the exact
        /// name "EL Core", which comes from type 53.
        /// </summary>
        public static bool HasPpsTraceSupport(uint model, uint type)
        {
            return model == (uint)AntennaModelType.EasyLocatorCore;
        }

        public static bool HasPpsTraceSupport(string antennaModel)
        {
            return antennaModel == GetAntennaModel((uint)AntennaModelType.EasyLocatorCore,
                                      (uint)ElCoreType.ElCore450);
        }

        public static bool HasFirmwareUpgradeSupport(uint model, uint type, uint antennaFirmware)
        {
            // Until we add a flag for whether the given firmware supports FW upgrade or not
            // We will be using firmware versions to check if the fw supports upgrade

            uint fwVersionLow = antennaFirmware & 0xFFFF;
            // The thresholds apply to the same low 16 bits. GX with a low part of 5180 returns
            // true, and 5179 returns false. Unlisted models, including the EasyLocator variants,
            // reach default and return false.
            switch (model)
            {
                // EL Core supports FW version upgrade starting from 21.3.14
                case (uint)AntennaModelType.EasyLocatorCore:
                    if (fwVersionLow >= 21314)
                        return true;
                    return false;
                // GX, GD and TI need version 5.1.80 for upgrading
                case (uint)AntennaModelType.GX:
                case (uint)AntennaModelType.GD:
                case (uint)AntennaModelType.TunnelInspector:
                    if (fwVersionLow >= 5180)
                        return true;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both out values are set on every path. EasyLocatorCore gets 9.5 to 12.25, and every
        /// other model, whatever its type, gets 9.3 to 12.
        /// </summary>
        public static void GetAntennaVoltageLevels(out float maxVoltage, out float minVoltage, uint model, uint type)
        {
            if (model == (uint)AntennaModelType.EasyLocatorCore)
            {
                maxVoltage = 12.25f;
                minVoltage = 9.5f;
            }
            else
            {
                maxVoltage = 12f;
                minVoltage = 9.3f;
            }
        }

        /// <summary>
        /// Starts from the family prefix and appends a suffix for the type. Model 15 with type 42
        /// gives "GX160", model 17 with type 53 gives "EL Core", and a model outside the four
        /// handled families gives "--".
        /// </summary>
        public static string GetAntennaModel(uint model, uint type)
        {
            string antennaModel = "";

            switch (model)
            {
                case (uint)AntennaModelType.GX:
                    antennaModel = "GX";
                    switch (type)
                    {
                        case (uint)GxType.GX80:
                            antennaModel += "80";
                            break;
                        case (uint)GxType.GX160:
                            antennaModel += "160";
                            break;
                        case (uint)GxType.GX450:
                            antennaModel += "450";
                            break;
                        case (uint)GxType.GX750:
                            antennaModel += "750";
                            break;
                        case (uint)GxType.GX600:
                            antennaModel += "600";
                            break;
                        // Replaces the whole prefix instead of appending, so this GX type yields
                        // the TunnelInspector-style name.
                        case (uint)GxType.TI750:
                            antennaModel = "TI750";
                            break;
                        // An unknown type code stays visible as the prefix, "#" and the decimal
                        // code. For example, GX with type 99 gives "GX#99", which no support check
                        // matches.
                        default:
                            antennaModel += ("#" + type);
                            break;
                    }
                    break;
                case (uint)AntennaModelType.GD:
                    antennaModel = "GD";
                    switch (type)
                    {
                        case (uint)GdType.GD80_invalid:
                            //This variant of the GeoDrone-80 with the wrong type is still in use when FW==48.120 or lower
                            //(But we don't actually know which units are actually affected, so assume everyone)
                            antennaModel += "80";
                            break;
                        case (uint)GdType.GD80:
                            antennaModel += "80";
                            break;
                        case (uint)GdType.GD160:
                            antennaModel += "160";
                            break;
                        case (uint)GdType.GD600:
                            antennaModel += "600";
                            break;
                        default:
                            antennaModel += ("#" + type);
                            break;
                    }
                    break;
                case (uint)AntennaModelType.TunnelInspector:
                    antennaModel = "TI";
                    switch (type)
                    {
                        case (uint)TiType.TI600:
                            antennaModel += "600";
                            break;
                        case (uint)TiType.TI750:
                            antennaModel += "750";
                            break;
                        default:
                            antennaModel += ("#" + type);
                            break;
                    }
                    break;
                case (uint)AntennaModelType.EasyLocatorCore:
                    antennaModel = "EL";
                    // Only type 53 appends " Core", with a leading space. Other types give names
                    // such as "EL#54".
                    if (type == (uint)ElCoreType.ElCore450)
                        antennaModel += " Core";
                    else
                        antennaModel += ("#" + type);
                    break;
                default:
                    antennaModel = "--";
                    break;
            }

            return antennaModel;
        }
    }
}
