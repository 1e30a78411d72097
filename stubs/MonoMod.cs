// Stand-in for MonoMod: RuntimeDetour's Hook, which detours a method to a delegate for real through
// Lib.Harmony, and the On.RoR2 hook events that MonoMod's HookGen makes for the game, each adding a Hook.
// One hook a method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.RuntimeDetour;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private static readonly Harmony harmony = new("MonoMod.RuntimeDetour.Hook");
        private static readonly Dictionary<MethodBase, Hook> applied = new();
        [ThreadStatic] private static MethodBase callingOriginal;
        private readonly MethodBase source;
        private readonly Delegate target;
        private readonly Delegate orig;

        /// <summary>The target takes the orig delegate, then the instance (for an instance method) and the
        /// method's own parameters.</summary>
        public Hook(MethodBase source, Delegate target)
        {
            // MonoMod's Hook constructor applies the detour at once unless set to apply manually.
            // This stub only builds the orig delegate here, and nothing is detoured until Apply
            // runs.
            this.source = source;
            this.target = target;
            var origInvoke = target.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType.GetMethod("Invoke");
            var parameters = origInvoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            Expression call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.Instance | BindingFlags.NonPublic), arguments);
            if (origInvoke.ReturnType != typeof(void)) call = Expression.Convert(call, origInvoke.ReturnType);
            orig = Expression.Lambda(origInvoke.DeclaringType, call, parameters).Compile();
        }

        public void Apply()
        {
            applied[source] = this;
            var prefix = ((MethodInfo)source).ReturnType == typeof(void) ? nameof(Prefix) : nameof(PrefixWithResult);
            harmony.Patch(source, prefix: new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)));
            Console.WriteLine($"[MonoMod] hook applied to {source.DeclaringType.Name}.{source.Name}");
        }

        private object CallOriginal(object[] arguments)
        {
            callingOriginal = source;
            return Unwrap(() => source.IsStatic ? source.Invoke(null, arguments) : source.Invoke(arguments[0], arguments[1..]));
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return PrefixWithResult(__originalMethod, __instance, __args, ref result);
        }

        /// <summary>Runs the original itself when called from orig, else hands the call to the hook.</summary>
        private static bool PrefixWithResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (callingOriginal == __originalMethod)
            {
                callingOriginal = null;
                return true;
            }
            var hook = applied[__originalMethod];
            object[] arguments = __instance == null ? [hook.orig, .. __args] : [hook.orig, __instance, .. __args];
            __result = Unwrap(() => hook.target.DynamicInvoke(arguments));
            return false;
        }

        private static object Unwrap(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}

namespace On.RoR2
{
    public static class Language
    {
        public delegate void orig_LoadStrings(global::RoR2.Language self);

        public delegate void hook_LoadStrings(orig_LoadStrings orig, global::RoR2.Language self);

        public static event hook_LoadStrings LoadStrings
        {
            add => new Hook(typeof(global::RoR2.Language).GetMethod(nameof(global::RoR2.Language.LoadStrings)), value).Apply();
            // Removing a handler throws in this stub, whereas HookGen's remove undoes the hook.
            remove => throw new NotSupportedException();
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        public static event hook_TakeDamage TakeDamage
        {
            add => new Hook(typeof(global::RoR2.HealthComponent).GetMethod(nameof(global::RoR2.HealthComponent.TakeDamage)), value).Apply();
            remove => throw new NotSupportedException();
        }
    }
}
