// Stand-in for PlayMaker's variables (HutongGames.PlayMaker): NamedVariable and the typed
// variables the plug-in reads (FsmBool, FsmInt, FsmString, FsmGameObject, FsmEnum), the machine's
// FsmVariables store with its FindFsm*/GetFsm* look-ups, and FsmOwnerDefault. A variable is a
// shared box: actions and code holding the same variable see each other's writes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class NamedVariable
    {
        protected NamedVariable() { }
        protected NamedVariable(string name) { Name = name ?? ""; }

        public string Name { get; set; } = "";

        /// <summary>The value, untyped.</summary>
        public abstract object RawValue { get; set; }

        internal NamedVariable Clone() => (NamedVariable)MemberwiseClone();

        public override string ToString() => RawValue != null ? RawValue.ToString() : "";
    }

    public class FsmBool : NamedVariable
    {
        public FsmBool() { }
        public FsmBool(string name) : base(name) { }
        public bool Value { get; set; }
        public override object RawValue { get => Value; set => Value = value is bool b && b; }
        public static implicit operator FsmBool(bool value) => new FsmBool { Value = value };
    }

    public class FsmInt : NamedVariable
    {
        public FsmInt() { }
        public FsmInt(string name) : base(name) { }
        public int Value { get; set; }
        public override object RawValue { get => Value; set => Value = value is int i ? i : Convert.ToInt32(value ?? 0); }
        public static implicit operator FsmInt(int value) => new FsmInt { Value = value };
    }

    public class FsmString : NamedVariable
    {
        public FsmString() { }
        public FsmString(string name) : base(name) { }
        public string Value { get; set; } = "";
        public override object RawValue { get => Value; set => Value = value?.ToString() ?? ""; }
        public static implicit operator FsmString(string value) => new FsmString { Value = value };
    }

    public class FsmGameObject : NamedVariable
    {
        public FsmGameObject() { }
        public FsmGameObject(string name) : base(name) { }
        public GameObject Value { get; set; }
        public override object RawValue { get => Value; set => Value = value as GameObject; }
        public static implicit operator FsmGameObject(GameObject value) => new FsmGameObject { Value = value };
    }

    public class FsmEnum : NamedVariable
    {
        public FsmEnum() { }
        public FsmEnum(string name) : base(name) { }

        public Type EnumType { get; set; }

        Enum value;
        public Enum Value
        {
            get => value;
            set
            {
                this.value = value;
                if (value != null) EnumType = value.GetType();
            }
        }

        public override object RawValue
        {
            get => Value;
            set => Value = value as Enum ?? (EnumType != null && value != null ? (Enum)Enum.ToObject(EnumType, value) : null);
        }
    }

    /// <summary>Which object an action works on: the machine's own, or a given one.</summary>
    public enum OwnerDefaultOption
    {
        UseOwner,
        SpecifyGameObject,
    }

    public class FsmOwnerDefault
    {
        public OwnerDefaultOption OwnerOption { get; set; }
        public FsmGameObject GameObject { get; set; } = new FsmGameObject();

        /// <summary>The object meant, seen from the given machine.</summary>
        public GameObject Resolve(Fsm fsm) =>
            OwnerOption == OwnerDefaultOption.UseOwner ? fsm?.GameObject : GameObject?.Value;
    }

    /// <summary>A machine's variables, by kind.</summary>
    public class FsmVariables
    {
        /// <summary>
        /// This stub keeps only five kinds of variable (bool, int, string, game object and enum),
        /// so All and Find see only these. PlayMaker's FsmVariables also holds float, vector,
        /// color, object and other kinds of variable.
        /// </summary>
        public FsmBool[] BoolVariables { get; set; } = Array.Empty<FsmBool>();
        public FsmInt[] IntVariables { get; set; } = Array.Empty<FsmInt>();
        public FsmString[] StringVariables { get; set; } = Array.Empty<FsmString>();
        public FsmGameObject[] GameObjectVariables { get; set; } = Array.Empty<FsmGameObject>();
        public FsmEnum[] EnumVariables { get; set; } = Array.Empty<FsmEnum>();

        static T Named<T>(T[] list, string name) where T : NamedVariable =>
            list.FirstOrDefault(v => v != null && v.Name == name);

        public FsmBool FindFsmBool(string name) => Named(BoolVariables, name);
        public FsmInt FindFsmInt(string name) => Named(IntVariables, name);
        public FsmString FindFsmString(string name) => Named(StringVariables, name);
        public FsmGameObject FindFsmGameObject(string name) => Named(GameObjectVariables, name);
        public FsmEnum FindFsmEnum(string name) => Named(EnumVariables, name);

        public FsmGameObject GetFsmGameObject(string name) => FindFsmGameObject(name);

        public IEnumerable<NamedVariable> All =>
            BoolVariables.Cast<NamedVariable>().Concat(IntVariables).Concat(StringVariables)
                .Concat(GameObjectVariables).Concat(EnumVariables);

        /// <summary>Any variable of that name.</summary>
        public NamedVariable Find(string name) => All.FirstOrDefault(v => v != null && v.Name == name);

        /// <summary>Fresh boxes with the same names and values.</summary>
        internal FsmVariables Copy() => new FsmVariables
        {
            BoolVariables = BoolVariables.Select(v => (FsmBool)v.Clone()).ToArray(),
            IntVariables = IntVariables.Select(v => (FsmInt)v.Clone()).ToArray(),
            StringVariables = StringVariables.Select(v => (FsmString)v.Clone()).ToArray(),
            GameObjectVariables = GameObjectVariables.Select(v => (FsmGameObject)v.Clone()).ToArray(),
            EnumVariables = EnumVariables.Select(v => (FsmEnum)v.Clone()).ToArray(),
        };
    }
}
