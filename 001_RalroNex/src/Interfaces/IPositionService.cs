/*
 * Updates and reads PositionData, with the PositioningSettingType argument selecting which
 * positioning source is addressed.
 */
#nullable enable

using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Models.Enums;

namespace RalroNex.Interfaces
{
    public interface IPositionService
    {
        void UpdatePosition(PositionData positionData, PositioningSettingType type);
        PositionData GetPosition(PositioningSettingType type);
    }
}
