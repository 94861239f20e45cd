/*
 * Creates cosmetic Unity effects on game objects and reads or writes members by name through
 * reflection. Glow and Aura each attach a child object with a fixed name and check for it first,
 * so repeating either call on the same object adds nothing, and RemoveAura finds the aura by that
 * same name to destroy it. Poof builds a detached one-shot burst that schedules its own
 * destruction. The reflection helpers return the type's default, or do nothing, when a member is
 * missing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChaosCarnival
{
    public static class Fx
    {
        /// <summary>
        /// The child light's name, which also serves as the marker that Glow already ran on an
        /// object.
        /// </summary>
        public const string GlowLightName = "ChaosCarnival.GlowLight";
        public const string AuraName = "ChaosCarnival.Aura";

        // --- lights & glow ---

        public static void Glow(GameObject obj, Color color, float emission = 1.8f, float lightRange = 4.5f, float lightIntensity = 2.2f)
        {
            // If a glow light child exists, the object is already lit, so a second call returns
            // before touching materials again.
            if (obj == null || obj.transform.Find(GlowLightName) != null) return;
            try
            {
                // Passing true includes inactive children, so parts that are hidden now still
                // carry the emission once they are shown.
                foreach (var r in obj.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r.materials == null) continue;
                    foreach (var m in r.materials)
                    {
                        if (m == null) continue;
                        m.EnableKeyword("_EMISSION");
                        // Multiplying by the emission factor pushes the color past 1 for a
                        // brighter glow, and alpha is scaled too: red (1,0,0,1) at the default 1.8
                        // becomes (1.8,0,0,1.8).
                        m.SetColor("_EmissionColor", color * emission);
                    }
                }
                var go = new GameObject(GlowLightName);
                go.transform.SetParent(obj.transform, false);
                go.transform.localPosition = Vector3.up * 0.1f;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.range = lightRange;
                light.intensity = lightIntensity;
                light.shadows = LightShadows.None;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Fx] Glow failed on {obj.name}: {e.Message}"); }
        }

        // --- particle bursts ---

        public static void Poof(Vector3 position, Color color, int particles = 30)
        {
            try
            {
                var go = new GameObject("ChaosCarnival.Poof");
                go.transform.position = position + Vector3.up * 0.4f;
                var ps = go.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.startColor = color;
                main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
                // A slightly negative gravity makes the particles drift upward.
                main.gravityModifier = -0.05f;
                main.loop = false;
                main.playOnAwake = false;
                var emission = ps.emission;
                // Continuous emission is zero, so the single burst of particles at time 0 is the
                // only output.
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)particles) });
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.35f;
                var psr = go.GetComponent<ParticleSystemRenderer>();
                psr.material = new Material(Shader.Find("Sprites/Default")) { color = color };
                ps.Play();
                // Two seconds outlasts the longest particle lifetime of 0.9 s, so the burst
                // finishes before the object and the material built for this call are destroyed.
                UnityEngine.Object.Destroy(go, 2f);
                UnityEngine.Object.Destroy(psr.sharedMaterial, 2f);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Fx] Poof failed: {e.Message}"); }
        }

        /// <summary>
        /// Adds a looping particle cloud 0.6 units above the object that lasts until RemoveAura
        /// runs or its parent is destroyed. At 14 particles per second, each living 0.8 to 1.4 s,
        /// roughly 11 to 20 are visible at once.
        /// </summary>
        public static void Aura(GameObject obj, Color color)
        {
            if (obj == null || obj.transform.Find(AuraName) != null) return;
            try
            {
                var go = new GameObject(AuraName);
                go.transform.SetParent(obj.transform, false);
                go.transform.localPosition = Vector3.up * 0.6f;
                var ps = go.AddComponent<ParticleSystem>();
                var main = ps.main;
                // The start color keeps the hue but fixes alpha at 0.55 so the cloud stays
                // translucent.
                main.startColor = new Color(color.r, color.g, color.b, 0.55f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.7f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
                main.gravityModifier = -0.08f;
                main.loop = true;
                var emission = ps.emission;
                emission.rateOverTime = 14f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.45f;
                var psr = go.GetComponent<ParticleSystemRenderer>();
                psr.material = new Material(Shader.Find("Sprites/Default")) { color = color };
                ps.Play();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Fx] Aura failed: {e.Message}"); }
        }

        /// <summary>
        /// Looks for the aura by name among direct children and destroys it. A null object or a
        /// missing aura is ignored.
        /// </summary>
        public static void RemoveAura(GameObject obj)
        {
            if (obj == null) return;
            var t = obj.transform.Find(AuraName);
            if (t != null) UnityEngine.Object.Destroy(t.gameObject);
        }

        // --- reflection helpers ---

        public static T GetField<T>(this object obj, string field)
        {
            // A missing field, a null value or a value that is not of type T all yield default,
            // and any reflection exception is swallowed; for GetField<bool> that means false.
            if (obj == null) return default;
            try
            {
                var f = AccessTools.Field(obj.GetType(), field);
                if (f != null && f.GetValue(obj) is T v) return v;
            }
            catch { }
            return default;
        }

        /// <summary>
        /// Tries a field first, then an instance property of either visibility. A field that exists
        /// but holds the wrong type still falls through to the property lookup.
        /// </summary>
        public static T GetPropertyOrField<T>(object obj, string name)
        {
            if (obj == null) return default;
            try
            {
                var t = obj.GetType();
                var f = AccessTools.Field(t, name);
                if (f != null && f.GetValue(obj) is T av) return av;
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // CanRead skips write-only properties, whose GetValue would throw.
                if (p != null && p.CanRead && p.GetValue(obj, null) is T pv) return pv;
            }
            catch { }
            return default;
        }

        /// <summary>
        /// Unlike the getters, this catches nothing: a missing field silently does nothing, but a
        /// value of the wrong type throws to the caller.
        /// </summary>
        public static void SetField(object obj, string field, object value)
        {
            AccessTools.Field(obj?.GetType(), field)?.SetValue(obj, value);
        }

        /// <summary>
        /// args go straight to Invoke, so they must match the method's parameters, and an exception
        /// inside the method reaches the caller wrapped in TargetInvocationException.
        /// </summary>
        public static void CallMethod(object obj, string method, params object[] args)
        {
            AccessTools.Method(obj?.GetType(), method)?.Invoke(obj, args);
        }
    }
}
