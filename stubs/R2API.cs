// Replacement for the R2API library (R2API, R2API.Utils, R2API.Networking): content registration
// with the game stand-in's catalog, the plug-in attributes, and message networking over bytes.
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace R2API
{
    public static class ContentAddition
    {
        public static bool AddArtifactDef(ArtifactDef artifactDef)
        {
            ArtifactCatalog.Register(artifactDef);
            return true;
        }
    }

    public static class LanguageAPI { }

    public static class ArtifactAPI { }
}

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class R2APISubmoduleDependency : Attribute
    {
        public R2APISubmoduleDependency(params string[] submodules) { }
    }

    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }

    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk) { }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1 }

    public static class NetworkingAPI
    {
        // A message's id is its place in this list, which is the same on every peer because every
        // peer registers the same types in the same order.
        static readonly List<Type> messageTypes = new List<Type>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (!messageTypes.Contains(typeof(TMessage))) messageTypes.Add(typeof(TMessage));
            NetworkConnection.handler = HandleMessage;
        }

        internal static int IdOf(INetMessage message) => messageTypes.IndexOf(message.GetType());

        static void HandleMessage(NetworkReader reader)
        {
            var message = (INetMessage)Activator.CreateInstance(messageTypes[reader.ReadInt32()]);
            message.Deserialize(reader);
            message.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>On the server, writes the message's id and then the message, and hands the
        /// bytes to every client. A message type that was never registered is not sent.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            int id = NetworkingAPI.IdOf(message);
            if (!NetworkServer.active || id < 0) return;
            var writer = new NetworkWriter();
            writer.Write(id);
            message.Serialize(writer);
            foreach (var connection in NetworkServer.connections) connection.SendBytes(writer.ToArray());
        }
    }
}
