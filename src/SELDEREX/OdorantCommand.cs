/*
 * Bundles one odor, a mixing algorithm and an intensity from 0 to 255 into one entry of the
 * odorant payload.
 */
using SELDEREX.Data;

namespace SELDEREX
{
    public class OdorantCommand
    {
        public OdorAsset odor;
        public OdorantAlgorithm algorithm;
        public byte intensity;

        public OdorantCommand(OdorAsset odor, OdorantAlgorithm algorithm, byte intensity)
        {
            this.odor = odor;
            this.algorithm = algorithm;
            this.intensity = intensity;
        }
    }
}
