// Replacement for MonoMod's detours: each hook is handed on to Lib.Harmony, which patches the original method at run
// time with one prefix that calls the hooks in its place. Hooks on one method chain, the last added outermost, and each
// gets an orig delegate that calls the next one in, or the original method. Only methods that return nothing are
// hooked here, as the plug-in's are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;

        private readonly Delegate to;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => HookGen.HookEndpointManager.Add(from, to);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");

        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set while an orig delegate calls the original method, so that the prefix lets that one call through.
        [ThreadStatic]
        private static MethodBase passThrough;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            chain.Add(hook);
        }

        // Removes the hook equal to the one given: the same method on the same target.
        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> chain))
                chain.Remove(hook);
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (passThrough == __originalMethod)
            {
                passThrough = null;
                return true;
            }
            List<Delegate> chain = hooks[__originalMethod];
            if (chain.Count == 0)
                return true;
            Call(chain, chain.Count - 1, __originalMethod, __originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        // args start with the instance where the method has one, as the hook's and orig's parameters do.
        private static void Call(List<Delegate> chain, int index, MethodBase method, object[] args)
        {
            Delegate hook = chain[index];
            Action<object[]> next = origArgs =>
            {
                if (index > 0)
                {
                    Call(chain, index - 1, method, origArgs);
                    return;
                }
                passThrough = method;
                Unwrap(() => method.Invoke(method.IsStatic ? null : origArgs[0], method.IsStatic ? origArgs : origArgs.Skip(1).ToArray()));
            };
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            Unwrap(() => hook.DynamicInvoke(new object[] { ToDelegate(origType, next) }.Concat(args).ToArray()));
        }

        // A delegate of the given type that hands its arguments to run.
        private static Delegate ToDelegate(Type type, Action<object[]> run)
        {
            ParameterExpression[] parameters = type.GetMethod("Invoke").GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Expression args = Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object))));
            return Expression.Lambda(type, Expression.Invoke(Expression.Constant(run), args), parameters).Compile();
        }

        // Lets the hook's or the original's own exception through, not reflection's wrapper.
        private static void Unwrap(Action call)
        {
            try
            {
                call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
