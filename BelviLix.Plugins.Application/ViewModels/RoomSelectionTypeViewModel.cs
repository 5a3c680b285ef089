/*
 * Builds the list of room selection methods the current platform offers, and holds the chosen
 * method and the room height level.
 */
using BelviLix.Plugins.Application.Properties;
using BelviLix.Plugins.Services;
using System.Collections.Generic;
using static BelviLix.Plugins.Models.CustomerData;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class RoomSelectionTypeViewModel
    {
        public List<SelectionType> RoomSelectionTypes { get; set; }
        public SelectionType SelectedType { get; set; }
        public double RoomHeightLevel { get; set; }
        public bool IsAutoCAD { get; set; }


        public RoomSelectionTypeViewModel(double defaultHeight, bool polygonAreaSupported = true)
        {
            RoomSelectionTypes = new List<SelectionType>();
            // On Revit, space and polygonal line are always offered and polygonAreaSupported is
            // ignored. Otherwise rectangle is always offered, and polygonal line only when
            // polygonAreaSupported is true.
            if(CustomerSpecificData.PlatformSettings.IsRevit)
            {
                IsAutoCAD = false;
                RoomSelectionTypes.Add(new SelectionType()
                {
                    Name = Resources.RoomSelTypeSpaceText,
                    SelType = RoomSelectionType.TagTypeSpace,
                });

                RoomSelectionTypes.Add(new SelectionType()
                {
                    Name = Resources.RoomSelTypeLineRevitText,
                    SelType = RoomSelectionType.TagTypePolygonalLine,
                });
            }
            else { 
                IsAutoCAD = true;
                RoomSelectionTypes.Add(new SelectionType()
                {
                    Name = Resources.RoomSelTypeRectText,
                    SelType = RoomSelectionType.TagTypeRectangle,
                });
                if (polygonAreaSupported)
                {
                    RoomSelectionTypes.Add(new SelectionType()
                    {
                        Name = Resources.RoomSelTypeLineText,
                        SelType = RoomSelectionType.TagTypePolygonalLine,
                    });
                }
            }
            // The height is stored unchanged, whichever platform branch ran.
            RoomHeightLevel = defaultHeight;
        }
    }

    /// <summary>
    /// Pairs the text a user sees with the selection kind it stands for.
    /// </summary>
    public class SelectionType
    {
        public string Name { get; set; }
        public RoomSelectionType SelType { get; set; }
    }
}
