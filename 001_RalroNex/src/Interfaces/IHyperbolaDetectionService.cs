/*
 * Declares a detector that runs over a list of traces, bounded by offsets and maximum trace and
 * sample counts. It keeps results per profile id so callers can read or reset them. InitModel and
 * GetModelWidth expose the model it uses.
 */
#nullable enable

using System.Collections.Generic;

using RalroNex.Models;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// IHyperbolaDetectionService interface
    /// </summary>
    public interface IHyperbolaDetectionService
    {
        void InitModel();

        int GetModelWidth();

        void Detect(IList<Trace> traces,
            int leftOffset,
            int topOffset,
            string profileId,
            int maxTrace,
            int maxSample);

        List<DetectedHyperbola> GetDetectionsByProfileId(string profileId);

        void ResetDetectionsByProfileId(string profileId);
    }
}
