// Stand-in for Seterlund.CodeGuard (argument guards): only the members the VarastoStore model calls.
using System;

namespace Seterlund.CodeGuard
{
    public static class Guard
    {
        public static Arg<T> That<T>(T argument, string argumentName = "argument") => new Arg<T>(argument, argumentName);
    }

    public sealed class Arg<T>
    {
        public Arg(T value, string name) { Value = value; Name = name; }
        public T Value { get; }
        public string Name { get; }
    }

    public static class ArgExtensions
    {
        public static Arg<T> IsNotNull<T>(this Arg<T> arg)
        {
            if (arg.Value == null) throw new ArgumentNullException(arg.Name);
            return arg;
        }

        public static Arg<string> IsNotNullOrWhiteSpace(this Arg<string> arg)
        {
            if (arg.Value == null) throw new ArgumentNullException(arg.Name);
            if (string.IsNullOrWhiteSpace(arg.Value)) throw new ArgumentException("String is empty or white space", arg.Name);
            return arg;
        }
    }
}
