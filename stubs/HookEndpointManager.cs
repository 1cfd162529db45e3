// Working replacement for MonoMod's HookEndpointManager (MonoMod.RuntimeDetour is not served here): it
// really detours the hooked method, handing the patching on to Lib.Harmony. The method is patched once
// with a prefix that runs the newest hook instead of it; each hook's first argument, orig, runs the next
// older hook, and the oldest one's runs the original method. Hooks here are on instance methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen.HookEndpointManager");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set just before the oldest hook's orig calls the method, so that its prefix lets the original run.
        [ThreadStatic]
        private static MethodBase passThrough;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain)) {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(hook);
        }

        // Takes out the hook equal to the one given; with none left, the method runs as before.
        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> chain)) chain.Remove(hook);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (Equals(passThrough, __originalMethod)) {
                passThrough = null;
                return true;
            }
            Delegate[] chain = hooks[__originalMethod].ToArray();
            if (chain.Length == 0) return true;
            Run(__originalMethod, chain, chain.Length - 1, new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        // args: the instance, then the method's own arguments.
        private static void Run(MethodBase method, Delegate[] chain, int index, object[] args)
        {
            if (index < 0) {
                passThrough = method;
                method.Invoke(args[0], args.Skip(1).ToArray());
                return;
            }
            Delegate hook = chain[index];
            Type origType = hook.Method.GetParameters()[0].ParameterType;
            Action<object[]> next = nextArgs => Run(method, chain, index - 1, nextArgs);
            hook.DynamicInvoke(new object[] { Orig(origType, next) }.Concat(args).ToArray());
        }

        // A delegate of the hook's orig type that hands its arguments on to next.
        private static Delegate Orig(Type origType, Action<object[]> next)
        {
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            return Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next), arguments), parameters).Compile();
        }
    }
}
