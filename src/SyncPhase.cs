/*
 * Carries the round phase from the server to clients as a single Int32. Serialize writes it and
 * Deserialize reads it back. The empty constructor lets the receiver create a message before
 * Deserialize fills it in. OnReceived copies the value into SaxtonHaleGamemodeLogic.phase.
 */
using R2API.Networking.Interfaces;
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SaxtonHale
{
    public class SyncPhase : INetMessage, ISerializableObject
    {
        public int phase;

        public SyncPhase()
        {

        }
        public SyncPhase(int phaseToSend)
        {
            phase = phaseToSend;
        }

        public void Deserialize(NetworkReader reader)
        {
            phase = reader.ReadInt32();
        }

        public void OnReceived()
        {
            // The host already holds the phase, so only remote clients apply it.
            if (NetworkServer.active) return;
            SaxtonHaleGamemodeLogic.phase = phase;
            // Phase 2 with moon pillars enabled shows the blocking pillars and each of their
            // children.
            if(phase == 2 && Main.doMoonPillars.Value)
            {
                GameObject pillars = MithrixChanges.childLoc.FindChild("BlockingPillars").gameObject;
                if (!pillars) return;
                pillars.SetActive(true);
                for (int i = 0; i < pillars.transform.childCount; i++)
                {
                    pillars.transform.GetChild(i).gameObject.SetActive(true);
                }
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(phase);
        }
    }
}
