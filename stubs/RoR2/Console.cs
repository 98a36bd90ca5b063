// Stand-in for RoR2's developer console: [ConCommand] methods found through the searchable attributes, run for a sender.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags { ExecuteOnServer = 1, Cheat = 4 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : HG.Reflection.SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message) { }
    }

    public struct ConCommandArgs
    {
        public NetworkUser sender;
        public CharacterBody senderBody => sender ? sender.GetCurrentBody() : null;
        public CharacterBody GetSenderBody() => senderBody ? senderBody : throw new ConCommandException("No sender body.");
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        /// Stands in for the "cheats" convar: cheat commands are refused while it is off.
        public static bool cheats;
        Dictionary<string, (ConCommandAttribute command, MethodInfo method)> commands;

        void Awake() => instance = this;

        /// Runs "name arg..." for the sender; a failure is logged, as the game's console does.
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            commands ??= HG.Reflection.SearchableAttribute.GetInstances<ConCommandAttribute>()
                .ToDictionary(c => c.commandName, c => (c, (MethodInfo)c.target));
            var words = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;
            try
            {
                if (!commands.TryGetValue(words[0], out var entry)) throw new ConCommandException("Command \"" + words[0] + "\" not found.");
                if ((entry.command.flags & ConVarFlags.Cheat) != 0 && !cheats) throw new ConCommandException("Command \"" + words[0] + "\" is a cheat, and cheats are disabled.");
                entry.method.Invoke(null, new object[] { new ConCommandArgs { sender = sender } });
            }
            catch (Exception e) { Debug.LogError((e as TargetInvocationException)?.InnerException?.Message ?? e.Message); }
        }
    }
}
