// Stand-in for the PlayMaker actions the plug-in names (HutongGames.PlayMaker.Actions), with the
// FunctionCall they use: SendMessage calls a method by name on the target object's components;
// GetPlayerDataVariable reads a PlayerData field or property by name into a variable.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    /// <summary>A method to call by name, with an optional single argument.</summary>
    public class FunctionCall
    {
        public string FunctionName { get; set; } = "";

        /// <summary>The argument; null calls the method without one.</summary>
        public NamedVariable Parameter { get; set; }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    /// <summary>Calls FunctionName on each behaviour of the target that has it, on entry.</summary>
    public class SendMessage : FsmStateAction
    {
        public FsmOwnerDefault gameObject = new FsmOwnerDefault();
        public FunctionCall functionCall = new FunctionCall();

        public override void Reset()
        {
            gameObject = new FsmOwnerDefault();
            functionCall = new FunctionCall();
        }

        public override void OnEnter()
        {
            var go = gameObject?.Resolve(Fsm);
            var name = functionCall?.FunctionName;
            if (go != null && !string.IsNullOrEmpty(name))
            {
                var arg = functionCall.Parameter?.RawValue;
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    var m = Find(mb.GetType(), name, functionCall.Parameter != null);
                    if (m != null) m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                }
            }
            Finish();
        }

        static MethodInfo Find(Type t, string name, bool withArg)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == (withArg ? 1 : 0));
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>Reads the live PlayerData's member VariableName into StoreValue on entry.</summary>
    public class GetPlayerDataVariable : FsmStateAction
    {
        public FsmString VariableName = new FsmString();
        public NamedVariable StoreValue;

        public override void Reset()
        {
            VariableName = new FsmString();
            StoreValue = null;
        }

        public override void OnEnter()
        {
            var value = Read(VariableName?.Value);
            if (StoreValue != null && value != null) StoreValue.RawValue = value;
            Finish();
        }

        /// <summary>The member's value on PlayerData.instance, or null when there is none.</summary>
        static object Read(string member)
        {
            if (string.IsNullOrEmpty(member)) return null;
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic;
            var type = typeof(GetPlayerDataVariable).Assembly.GetType("PlayerData");
            if (type == null) return null;
            var data = type.GetProperty("instance", any | BindingFlags.Static)?.GetValue(null)
                ?? type.GetField("instance", any | BindingFlags.Static)?.GetValue(null);
            if (data == null) return null;
            var p = type.GetProperty(member, any | BindingFlags.Instance);
            if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(data);
            return type.GetField(member, any | BindingFlags.Instance)?.GetValue(data);
        }
    }
}
