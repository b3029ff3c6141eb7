/*
 * Builds a marker template in memory from a set identifier: the Australian set when the identifier
 * matches the one GUID in the comparison, and the UK, US and Canada set for any other value. Each
 * call creates new TemplateMarkerSet and TemplateMarkerType objects, so changes to a returned set
 * do not affect later calls. Each type carries a packed colour, full opacity, an internal name, a
 * description and a display name read from AppResources. Colours are written as shifted channel
 * values that TemplateMarkerType.Color later turns into an "#AARRGGBB" string.
 */
using RalroNex.Resx;
using System;
using System.Collections.Generic;

namespace RalroNex.Models
{
    public class TemplateMarkerSet
    {
        /// <summary>
        /// Both built-in sets leave this at 0, so it cannot tell them apart; ObjectID does.
        /// </summary>
        public int TemplateMarkerSetID { get; set; } = default;
        /// <summary>
        /// GetTemplateMarkerSet compares its argument against the Australian set's value of this
        /// field to choose which set to build.
        /// </summary>
        public Guid ObjectID { get; set; } = default;
        public string Name { get; set; } = default;
        public string Description { get; set; } = default;

        /// <summary>
        /// Kept in the order added. TemplateMarkerTypeID restarts at 1 in each set, so the same ID
        /// names different markers in different sets: 2 is ELECTRIC in one and COMMS in the other.
        /// </summary>
        public TemplateMarkerType[] TemplateMarkerTypes { get; set; } = default;
        /// <summary>
        /// Returns the Australian set only for its own ObjectID. Every other GUID, including
        /// Guid.Empty, falls through to the UK, US and Canada set, whose ObjectID is fixed rather
        /// than copied from the argument.
        /// </summary>
        public static TemplateMarkerSet GetTemplateMarkerSet(Guid ObjectId)
        {
            TemplateMarkerSet templateMarkerSet = new TemplateMarkerSet();

            // Guid.ToString() gives lowercase hex in hyphenated form, so ToUpper is needed for the
            // match with the uppercase literal to succeed.
            if (ObjectId.ToString().ToUpper() != "A278C688-E1D6-4AFE-814E-39CC7765EB1B")
            {
                templateMarkerSet.TemplateMarkerSetID = 0;
                templateMarkerSet.Name = "UK, US & Canada Template";
                templateMarkerSet.Description = "Markers used in UK, USA & Canada";
                // The result carries this set's own ObjectID, so a caller that passed an unknown
                // GUID can tell from the result which set it got.
                templateMarkerSet.ObjectID = Guid.Parse("C5F46DD1-5DAA-4EDC-95DB-6218D9C2E7B2");
                List<TemplateMarkerType> templateMarkerTypes = new List<TemplateMarkerType>();

                // RGBColor packs red, green and blue into the low 24 bits as 0xRRGGBB. With
                // Opacity 255, TemplateMarkerType.Color reads "#FF000000" for this entry.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 1, ObjectID = Guid.Parse("C4E9EC4C-4FEF-4134-82BE-3E64CB545945"), RGBColor = 0, ColorName = "Black", Opacity = 255, Name = "UNDEFINED", Description = "Undefined marker type", UIName = AppResources.Undefined });
                // Shift binds tighter than |, so the colour expressions read as (r << 16) | (g <<
                // 8) | b. Here 255 << 16 is 0xFF0000, which gives Color "#FFFF0000".
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 2, ObjectID = Guid.Parse("06A7AC50-95F1-4C26-ADF7-8A54F4C263F6"), RGBColor = 255 << 16, ColorName = "Red", Opacity = 255, Name = "ELECTRIC", Description = "ELECTRIC Electric power lines, cables, conduit &lightning cables", UIName = AppResources.Electricity });
                // 255 << 16 | 165 << 8 is 0xFF0000 | 0x00A500 = 0xFFA500, or 16753920 in decimal.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 3, ObjectID = Guid.Parse("06D46554-C945-419F-85D9-2AC988FCD861"), RGBColor = 255 << 16 | 165 << 8, ColorName = "Orange", Opacity = 255, Name = "COMMS", Description = "Communication, cable TV, alarm or signal lines, cables or conduit", UIName = AppResources.Comms });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 4, ObjectID = Guid.Parse("511EB165-49E2-4F5D-A28E-1D3FDC2C8A9B"), RGBColor = 255, ColorName = "Blue", Opacity = 255, Name = "WATER", Description = "Potable water", UIName = AppResources.Water });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 5, ObjectID = Guid.Parse("E99C77F1-9669-4557-B366-D977499722A9"), RGBColor = 255 << 16 | 255 << 8, ColorName = "Yellow", Opacity = 255, Name = "GAS", Description = "Gas oil, steam, petroleum or gaseous materials", UIName = AppResources.Gas });
                // 75 << 16 | 212 << 8 | 242 gives 0x4BD4F2; the Australian set's Teal entry uses
                // the same value.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 6, ObjectID = Guid.Parse("47EF2C85-4D10-42F7-B44D-69F37F7A7F7F"), RGBColor = 75 << 16 | 212 << 8 | 242, ColorName = "Teal", Opacity = 255, Name = "UNKNOWN", Description = "Unknown", UIName = AppResources.Unknown });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 7, ObjectID = Guid.Parse("0F5F6363-4D3B-42B0-B569-DDD23FF661E4"), RGBColor = 255 << 16 | 255, ColorName = "Magenta", Opacity = 255, Name = "VOID", Description = "void", UIName = AppResources.Void });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 8, ObjectID = Guid.Parse("5EB24BE4-FCBF-4CD7-B0FD-6C2A3A287E86"), RGBColor = 255 << 8, ColorName = "Green", Opacity = 255, Name = "SEWER", Description = "Sewers and drain lines", UIName = AppResources.Sewer });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 9, ObjectID = Guid.Parse("80553E63-C526-4B51-9AF9-9953C976710A"), RGBColor = 128 << 16 | 128, ColorName = "Purple", Opacity = 255, Name = "RECLAIMED_WATER", Description = "Reclaimed water irrigation and slurry lines", UIName = AppResources.ReclaimedWater });
                // This colour is written as a decimal literal rather than as shifts; Color masks
                // it with 0xFFFFFF in the same way as the others.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 10, ObjectID = Guid.Parse("CCE99E1A-A668-4EEF-8565-E16C912FD24B"), RGBColor = 16738740, ColorName = "Pink", Opacity = 255, Name = "TEMP", Description = "Temporary survey markings", UIName = AppResources.Temp });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 11, ObjectID = Guid.Parse("E747A269-2540-4C49-9ECC-BCDD05283FC8"), RGBColor = 255 << 16 | 255 << 8 | 255, ColorName = "White", Opacity = 255, Name = "PROP_EXCAV", Description = "Proposed excavation", UIName = AppResources.PropExcav });

                // The list is turned into an array of 11 entries, one for each ID from 1 to 11.
                templateMarkerSet.TemplateMarkerTypes = templateMarkerTypes.ToArray();
            }
            else
            {
                templateMarkerSet.TemplateMarkerSetID = 0;
                templateMarkerSet.Name = "AU Template";
                templateMarkerSet.Description = "Markers used in Australia";
                // The Australian set keeps the same GUID it was selected by.
                templateMarkerSet.ObjectID = Guid.Parse("A278C688-E1D6-4AFE-814E-39CC7765EB1B");
                List<TemplateMarkerType> templateMarkerTypes = new List<TemplateMarkerType>();

                // Several Name values from the other set come back here with other colours, for
                // example ELECTRIC is orange here and red there. Code that maps a Name to a colour
                // must therefore know which set it holds.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 1, ObjectID = Guid.Parse("785BF872-A81A-4539-BBBA-70BC6362E117"), RGBColor = 255 << 16 | 165 << 8, ColorName = "Orange", Opacity = 255, Name = "ELECTRIC", Description = "Electric power lines, cables, conduit &lightning cables", UIName = AppResources.Electricity });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 2, ObjectID = Guid.Parse("FEB2D815-53A5-418A-B815-75E200E5D14F"), RGBColor = 255 << 16 | 255 << 8 | 255, ColorName = "White", Opacity = 255, Name = "COMMS", Description = "Communication, cable TV, alarm or signal lines, cables or conduit", UIName = AppResources.Comms });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 3, ObjectID = Guid.Parse("01D3F461-7BED-4B53-86C2-33349F6D40EC"), RGBColor = 255, ColorName = "Blue", Opacity = 255, Name = "WATER", Description = "Potable water", UIName = AppResources.Water });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 4, ObjectID = Guid.Parse("AD14DA0A-6E77-430C-8FF9-36FCD935F813"), RGBColor = 255 << 16 | 255 << 8, ColorName = "Yellow", Opacity = 255, Name = "GAS", Description = "Gas", UIName = AppResources.Gas});
                // UNDEFINED is ID 5 and teal here, while the other set has it at ID 1 in black.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 5, ObjectID = Guid.Parse("D7D3C056-5310-4C5A-B334-1769BB32C26F"), RGBColor = 75 << 16 | 212 << 8 | 242, ColorName = "Teal", Opacity = 255, Name = "UNDEFINED", Description = "Undefined", UIName = AppResources.Undefined });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 6, ObjectID = Guid.Parse("A37AC6B6-74DB-406F-B77B-DBD89D10838F"), RGBColor = 255 << 16 | 255, ColorName = "Magenta", Opacity = 255, Name = "VOID", Description = "void", UIName = AppResources.Void});
                // 255 << 16 | 253 << 8 | 208 gives 0xFFFDD0.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 7, ObjectID = Guid.Parse("9CE133DF-7E10-45D9-8309-77A416C9B438"), RGBColor = 255 << 16 | 253 << 8 | 208, ColorName = "Cream", Opacity = 255, Name = "SEWER", Description = "Sewers and drain lines", UIName = AppResources.Sewer });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 8, ObjectID = Guid.Parse("6B60989F-A2DD-46AA-A23D-20CAABCEBF0D"), RGBColor = 128 << 16 | 128, ColorName = "Purple", Opacity = 255, Name = "RECALIMED_WATER", Description = "Reclaimed water irrigation and slurry lines", UIName = AppResources.ReclaimedWater });
                // 165 << 16 | 42 << 8 | 42 gives 0xA52A2A.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 9, ObjectID = Guid.Parse("AF2B3CDE-6C0D-4803-A8F7-511724CACB90"), RGBColor = 165 << 16 | 42 << 8 | 42, ColorName = "Brown", Opacity = 255, Name = "PETROLEUM", Description = "Petrleum products(including oils), flammable and combustible materials", UIName = AppResources.Petroleum});
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 10, ObjectID = Guid.Parse("6F84E8AF-F7D0-4575-8E4B-48A934501933"), RGBColor = 173 << 16 | 216 << 8 | 230, ColorName = "Light Blue", Opacity = 255, Name = "AIR", Description = "Air", UIName = AppResources.Air });
                // 192 in each channel gives 0xC0C0C0.
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 11, ObjectID = Guid.Parse("F744E74B-CD32-4E98-B7B1-6FFADA55AB72"), RGBColor = 192 << 16 | 192 << 8 | 192, ColorName = "Silver", Opacity = 255, Name = "STEAM", Description = "Steam", UIName = AppResources.Steam});
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 12, ObjectID = Guid.Parse("50DB5AC2-F6CA-46AE-86C7-474AE0C04A11"), RGBColor = 0, ColorName = "Black", Opacity = 255, Name = "OTHER_LIQUIDS", Description = "Other Liquids", UIName = AppResources.OtherLiqiuds });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 13, ObjectID = Guid.Parse("C8C96682-043E-4132-8D8B-49214A3F0A29"), RGBColor = 255 << 16, ColorName = "Red", Opacity = 255, Name = "FIRE_SERVICE", Description = "Fire services", UIName = AppResources.FireService });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 14, ObjectID = Guid.Parse("992BF3CB-4587-417B-8032-4C31F5367DD1"), RGBColor = 16738740, ColorName = "Pink", Opacity = 255, Name = "UNDEFINED_SERVICE", Description = "Undefined services", UIName = AppResources.UndefinedService });
                templateMarkerTypes.Add(new TemplateMarkerType { TemplateMarkerTypeID = 15, ObjectID = Guid.Parse("37321A54-2CDF-4463-BB37-2677F1271263"), RGBColor = 255 << 8, ColorName = "Green", Opacity = 255, Name = "DRAINAGE", Description = "Drainage", UIName = AppResources.Drainage});

                // This set has 15 entries, against 11 in the other.
                templateMarkerSet.TemplateMarkerTypes = templateMarkerTypes.ToArray();
            }
        
            // Both branches set all five of the set's properties, so none is left at its default.
            return templateMarkerSet;
        }
    }
}
