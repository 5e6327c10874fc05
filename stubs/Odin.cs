// Stand-in for Odin Inspector / Odin Serializer (Sirenix.OdinInspector, Sirenix.Serialization): editor attributes
// and dropdown lists keep their arguments only; SerializedMonoBehaviour marks components whose dictionaries are serialized.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sirenix.OdinInspector
{
    /// <summary>
    /// An empty subclass here, so only Unity's own serialization applies. The real base class adds
    /// Odin serialization for fields such as dictionaries.
    /// </summary>
    public class SerializedMonoBehaviour : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ShowIfAttribute : Attribute
    {
        public string Condition { get; }
        public object Value { get; }

        public ShowIfAttribute(string condition) { Condition = condition; }

        public ShowIfAttribute(string condition, object optionalValue)
        {
            Condition = condition;
            Value = optionalValue;
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ValidateInputAttribute : Attribute
    {
        public string Condition { get; }
        public string DefaultMessage { get; }

        public ValidateInputAttribute(string condition, string defaultMessage = null)
        {
            Condition = condition;
            DefaultMessage = defaultMessage;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RequiredAttribute : Attribute { }

    public struct ValueDropdownItem<T>
    {
        public string Text;
        public T Value;

        public ValueDropdownItem(string text, T value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString() => Text ?? Value?.ToString() ?? string.Empty;
    }

    public class ValueDropdownList<T> : List<ValueDropdownItem<T>>
    {
        public void Add(T value) => Add(new ValueDropdownItem<T>(value?.ToString(), value));
    }
}

namespace Sirenix.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OdinSerializeAttribute : Attribute { }
}
