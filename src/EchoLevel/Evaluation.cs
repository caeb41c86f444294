/*
 * Carries one attribute's evaluation: its letter, tier and requirement, plus the computed
 * effective, damage, stamina and block values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Einherjar.Core;

namespace Einherjar.EchoLevel
{
    /// <summary>The attribute card's evaluation.</summary>
    public struct Evaluation
    {
        public Attr Attribute;
        public string Letter;
        public int Tier;
        public int Requirement;
        public bool TierGuessed;
        public bool Gripped;
        public bool IsShield;
        public double Effective, Damage, Stamina;
        public double Block;
        /// <summary>
        /// Inclusive comparison: Effective 20.0 against Requirement 20 counts as met.
        /// </summary>
        public bool Met => Effective >= Requirement;
    }
}
