using System;
using UnityEngine;

namespace SELDEREX.ColorByResonance
{
    /// <summary>
    /// One scent channel (tube): scent name, display colour and resonance frequency.
    /// </summary>
    [Serializable]
    public struct TubeData
    {
        public string name;
        public Color color;
        public int frequency;
    }
}
