using System;
using System.Collections.Generic;

/// <summary>
/// Checks of arguments and of the state a call needs; each throws the exception that fits it.
/// </summary>
internal static class ArgumentGuard
{
    /// <summary>Throws <see cref="ArgumentNullException"/> when the value is null.</summary>
    public static void NotNull(object value, string name)
    {
        if (value == null)
            throw new ArgumentNullException(name);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when a property of an argument is null.</summary>
    public static void NotNullProperty(object propertyValue, string name, string message)
    {
        if (propertyValue == null)
            throw new ArgumentException(message, name);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when an argument fails the condition.</summary>
    public static void IsTrue(bool condition, string message)
    {
        if (!condition)
            throw new ArgumentException(message);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when the condition on the arguments holds.</summary>
    public static void FailIf(bool condition, string message)
    {
        if (condition)
            throw new ArgumentException(message);
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> when the object's state fails the condition.</summary>
    public static void Assert(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> when the state condition holds.</summary>
    public static void CheckFalse(bool condition, string name, string message)
    {
        if (condition)
            throw new InvalidOperationException(message + " (" + name + ")");
    }

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> when the value lies outside [min, max].</summary>
    public static void Range<T>(T value, T min, T max, string name) where T : IComparable<T>
    {
        if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
            throw new ArgumentOutOfRangeException(name, value, null);
    }

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> when the value is not the only one allowed.</summary>
    public static void IsEqual<T>(T value, T expected, string name, string message)
    {
        if (!EqualityComparer<T>.Default.Equals(value, expected))
            throw new ArgumentOutOfRangeException(name, value, message);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when the value is not a finite number.</summary>
    public static void IsNumber(double value, string message)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentException(message);
    }

    /// <summary>Throws <see cref="ArgumentException"/> when the value is of none of the types.</summary>
    public static void IsOfType(object value, Type[] types, string name)
    {
        foreach (Type type in types)
        {
            if (type.IsInstanceOfType(value))
                return;
        }

        throw new ArgumentException(name);
    }
}
