using System.Reflection;

namespace NgDataCollector.Tests
{
    /// <summary>Reaches the private members of the program's forms, which the tests leave as they are.</summary>
    static class Private
    {
        private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, Flags).Invoke(target, args);

        public static T Call<T>(object target, string method, params object[] args) => (T)Call(target, method, args);

        public static T Field<T>(object target, string field) => (T)target.GetType().GetField(field, Flags).GetValue(target);
    }
}
