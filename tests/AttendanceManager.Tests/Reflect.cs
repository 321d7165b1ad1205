/*
 * Reaches the views' private members, so tests drive the same methods the buttons call, below
 * their dialogs.
 */
using System.Reflection;

namespace AttendanceManager.Tests
{
    static class Reflect
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>Calls the named method (static when target is a Type); exceptions come out unwrapped.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethods(Any).Single(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Reads the named field or property.</summary>
        public static T Get<T>(object target, string name)
        {
            var type = target.GetType();
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Any);
                if (f != null) return (T)f.GetValue(target);
                var p = t.GetProperty(name, Any);
                if (p != null) return (T)p.GetValue(target);
            }
            throw new MissingMemberException(type.Name, name);
        }
    }
}
