/*
 * Finds the emote library's bone-mapper type by reflection once, then reads per-player emote state
 * from it and can ask it to switch a player into third person. MapperFor is the entry point: it
 * runs discovery and returns an opaque mapper object. HasActiveClip, IsThirdPerson and
 * RequestThirdPerson take that object, so they only work after MapperFor has run. Lookup results
 * live in static fields shared by all callers, and when the library is absent the internal methods
 * return null, return false or do nothing.
 */
using System.Reflection;
using UnityEngine;

namespace FriskBodyMod
{
    // Bridge to EmotesAPI's custom-emote third-person state. The scope camera
    // obeys it; it never triggers an emote itself.
    internal static class FriskEmoteBridge
    {
        /// <summary>
        /// Set on the first Discover call, so the assembly scan runs once; assemblies loaded after
        /// that call are never scanned.
        /// </summary>
        static bool _attempted;
        static System.Reflection.FieldInfo _mappers;
        static System.Reflection.FieldInfo _currentClip;
        static System.Reflection.FieldInfo _thirdPerson;
        static System.Reflection.FieldInfo _externalThirdPerson;
        static System.Reflection.MethodInfo _enableThirdPerson;
        static System.Type _mapperType;
        static System.Type _apiType;
        /// <summary>
        /// Set when reading the mapper dictionary throws; from then on MapperFor returns null for
        /// the rest of the session.
        /// </summary>
        static bool _failed;

        static void Discover()
        {
            if (_attempted) return;
            _attempted = true;
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = assembly.GetName().Name;
                // Matches any assembly whose name contains the text, ignoring case; if several
                // assemblies define the same type name, the last one scanned wins.
                if (name.IndexOf("EmotesAPI", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    foreach (var type in assembly.GetTypes())
                    {
                        if (type.Name == "BoneMapper") _mapperType = type;
                        if (type.Name == "CustomEmotesAPI") _apiType = type;
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // GetTypes threw because some types failed to load; the exception's Types
                    // array still holds the loadable ones, with null entries for the failures, so
                    // those are searched instead.
                    foreach (var type in ex.Types)
                    {
                        if (type == null) continue;
                        if (type.Name == "BoneMapper") _mapperType = type;
                        if (type.Name == "CustomEmotesAPI") _apiType = type;
                    }
                }
                catch { }
            }
            // Without the mapper type none of the members can be found, so every field stays null
            // and each caller-facing method falls back to its empty result.
            if (_mapperType == null) return;
            _mappers = _mapperType.GetField("playersToMappers",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            _currentClip = _mapperType.GetField("currentClip",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _thirdPerson = _mapperType.GetField("isInThirdPerson",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _enableThirdPerson = _mapperType.GetMethod("TurnOnThirdPerson",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // This static flag is optional; when the field is missing, RequestThirdPerson simply
            // skips that check.
            if (_apiType != null)
                _externalThirdPerson = _apiType.GetField("LCThirdPersonPresent",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        internal static object MapperFor(GameObject player)
        {
            Discover();
            if (_failed || _mappers == null || player == null) return null;
            try
            {
                // The dictionary is keyed by player GameObject; a player with no entry gets null
                // rather than an exception.
                if (!(_mappers.GetValue(null) is System.Collections.IDictionary mappers) || !mappers.Contains(player)) return null;
                return mappers[player];
            }
            catch { _failed = true; return null; }
        }

        internal static bool HasActiveClip(object mapper)
        {
            if (mapper == null || _currentClip == null) return false;
            try { return _currentClip.GetValue(mapper) != null; }
            catch { return false; }
        }

        internal static bool IsThirdPerson(object mapper)
        {
            if (mapper == null || _thirdPerson == null) return false;
            try { return _thirdPerson.GetValue(mapper) is bool b && b; }
            catch { return false; }
        }

        internal static void RequestThirdPerson(object mapper)
        {
            // With no current clip there is nothing to switch for, so nothing is requested.
            if (mapper == null || _enableThirdPerson == null || !HasActiveClip(mapper)) return;
            try
            {
                // A true static flag on the API type vetoes the request; a missing field or a
                // non-bool value does not.
                if (_externalThirdPerson != null && _externalThirdPerson.GetValue(null) is bool present && present)
                    return;
                object clip = _currentClip.GetValue(mapper);
                if (clip == null) return;
                var clipType = clip.GetType();
                // Clip settings are looked up on the clip's runtime type on every call; a missing
                // field counts as permission, and only an explicit false blocks the request.
                var allow = clipType.GetField("allowThirdPerson", BindingFlags.Instance | BindingFlags.Public);
                if (allow != null && allow.GetValue(clip) is bool canUse && !canUse)
                    return;
                var forceCamera = clipType.GetField("forceCameraMode", BindingFlags.Instance | BindingFlags.Public);
                var thirdPerson = clipType.GetField("thirdPerson", BindingFlags.Instance | BindingFlags.Public);
                // Blocks only when the clip both forces its camera mode and has thirdPerson set to
                // false; any other combination, including missing fields, falls through to the
                // invoke.
                if (forceCamera != null && forceCamera.GetValue(clip) is bool forced && forced
                    && thirdPerson != null && thirdPerson.GetValue(clip) is bool wantsThird && !wantsThird)
                    return;
                // Any exception from the reflective reads or from the invoke is swallowed, so a
                // failed request is silent.
                _enableThirdPerson.Invoke(mapper, null);
            }
            catch { }
        }
    }
}
