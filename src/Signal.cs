/*
 * Plain serializable data passed between peers: Signal carries one player's input flags, witnessed
 * creature id and look direction; Packet bundles an op code with optional payloads; CreatureState
 * mirrors the fields Creature.State writes and Creature.Apply reads.
 */
using System;
using UnityEngine;

namespace OddCompany
{
    [Serializable]
    public sealed class Signal
    {
        public bool sprint;
        public bool crouch;
        public bool sellBodies;
        public int witness;
        public Vector3 look;
        /// <summary>
        /// Excluded from serialization, so this value stays local to each peer.
        /// </summary>
        [NonSerialized]
        public float received;
    }

    [Serializable]
    public sealed class Packet
    {
        public int op, version, serial;
        public int id, kind, damage, grabAction;
        public int beats, mistakes;
        public float stamina;
        public bool gentle;
        public Signal signal;
        public CreatureState[] monsters;
        public CurseState curse;
        public GrabState grab;
    }

    [Serializable]
    public sealed class CreatureState
    {
        public int id, kind, phase, cue, mood, cueRole;
        public bool outside, dead;
        public Vector3 position, aim;
        public float yaw, charge;
        public Vector3[] marks;
    }
}
