/*
 * Overrides the environment EnvMan shows by writing its debug environment name, and restores the
 * earlier value when the requested kind returns to Natural. Each non-natural kind maps to a custom
 * EnvSetup cloned lazily from a native entry (Clear, ThunderStorm, Rain or LightRain) and appended
 * once to EnvMan's list; MirageDry uses native Clear itself. Update remembers the name it wrote
 * and the value it replaced, and if anything else changes the debug environment it yields until
 * Restore runs. Clear undoes the override and removes the added clones, and Update calls it
 * whenever a different EnvMan is passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OceanPhenomena;

/// <summary>
/// Mutates the calendar-resolved debug environment without changing the
/// saved EnvMan schedule. Clear windows are copied from the native Clear
/// values; waterspout rain preserves native Rain/LightRain data.
/// </summary>
internal sealed class OceanWeather
{
    public enum Kind
    {
        Natural,
        AzureClear,
        MirageDry,
        WaterspoutRain,
        LightningStorm,
        PoisonOvercast,
        IceFog,
        SeaHail,
    }

    private const string AzureClear = "PerfectOceanExperience_AzureClear";
    private const string WaterspoutRain = "PerfectOceanExperience_WaterspoutRain";
    private EnvMan? environment;
    private EnvSetup? clearSky;
    private EnvSetup? waterspoutRain;
    private EnvSetup? lightningStorm;
    private EnvSetup? poisonOvercast;
    private EnvSetup? iceFog;
    private EnvSetup? seaHail;
    /// <summary>
    /// Debug environment in place before the first override, written back by Restore.
    /// </summary>
    private string? previous;
    private string? applied;
    /// <summary>
    /// Set when another writer replaced the applied name; Update stops writing until Restore clears
    /// it.
    /// </summary>
    private bool yielded;
    private bool smoothTransition;

    public void Update(EnvMan current, Kind kind, bool smooth = false)
    {
        if (environment != current)
        {
            // Clear runs against the old EnvMan so its clones are removed from the list they were
            // added to.
            Clear();
            environment = current;
        }
        if (!environment) return;
        if (kind == Kind.Natural)
        {
            Restore();
            return;
        }
        // Someone else changed the debug environment; drop tracking rather than overwrite their
        // choice.
        if (applied != null && environment.m_debugEnv != applied)
        {
            applied = null;
            previous = null;
            yielded = true;
        }
        if (yielded) return;

        // Any kind not listed, including WaterspoutRain, falls through to the rain clone.
        var name = kind switch
        {
            Kind.AzureClear => GetClearSky(),
            Kind.MirageDry => GetNativeClear()?.m_name,
            Kind.LightningStorm => GetLightningStorm(),
            Kind.PoisonOvercast => GetPoisonOvercast(),
            Kind.IceFog => GetIceFog(),
            Kind.SeaHail => GetSeaHail(),
            _ => GetWaterspoutRain(),
        };
        // With no native source to clone, any earlier override is reverted rather than left in
        // place.
        if (name == null) { Restore(); return; }
        if (name == applied) return;
        // Recorded only on the first override, so switching between custom kinds still restores
        // the original value.
        if (applied == null) previous = environment.m_debugEnv;
        applied = name;
        smoothTransition = smooth;
        environment.m_debugEnv = name;
        // A smooth change lets EnvMan blend over time; otherwise the switch is forced at once.
        if (!smooth) environment.ForceInstantEnvironmentSwitch();
    }

    private string? GetClearSky()
    {
        // Each clone is built and added to the list only once per EnvMan.
        if (clearSky != null) return clearSky.m_name;
        var native = GetNativeClear();
        if (native == null) return null;
        clearSky = native.Clone();
        clearSky.m_name = AzureClear;
        clearSky.m_default = false;
        clearSky.m_cloudOpacityNight = 0f;
        clearSky.m_cloudOpacityMorning = 0f;
        clearSky.m_cloudOpacityDay = 0f;
        clearSky.m_cloudOpacityEvening = 0f;
        clearSky.m_rainCloudAlpha = 0f;
        clearSky.m_fogDensityNight *= .55f;
        // Dropping particle systems and the environment object leaves only sky, fog and light
        // settings from Clear.
        clearSky.m_psystems = Array.Empty<GameObject>();
        clearSky.m_envObject = null;
        environment!.m_environments.Add(clearSky);
        return clearSky.m_name;
    }

    /// <summary>
    /// First entry named Clear, compared case-insensitively, that is not wet.
    /// </summary>
    private EnvSetup? GetNativeClear() => environment!
        .m_environments.Find(entry => !entry.m_isWet &&
            string.Equals(entry.m_name, "Clear", StringComparison.OrdinalIgnoreCase));

    internal static EnvSetup? FindNativeStorm(EnvMan env) => env
        .m_environments.Find(entry => string.Equals(entry.m_name,
            "ThunderStorm", StringComparison.OrdinalIgnoreCase));

    private string? GetPoisonOvercast()
    {
        if (poisonOvercast != null) return poisonOvercast.m_name;
        var native = GetNativeClear();
        if (native == null) return null;
        poisonOvercast = native.Clone();
        poisonOvercast.m_name = "PerfectOceanExperience_PoisonOvercast";
        poisonOvercast.m_default = false;
        poisonOvercast.m_cloudOpacityNight = 1f;
        poisonOvercast.m_cloudOpacityMorning = 1f;
        poisonOvercast.m_cloudOpacityDay = 1f;
        poisonOvercast.m_cloudOpacityEvening = 1f;
        poisonOvercast.m_lightIntensityDay *= .62f;
        poisonOvercast.m_rainCloudAlpha = 0f;
        poisonOvercast.m_psystems = Array.Empty<GameObject>();
        poisonOvercast.m_envObject = null;
        environment!.m_environments.Add(poisonOvercast);
        return poisonOvercast.m_name;
    }

    private string? GetIceFog()
    {
        if (iceFog != null) return iceFog.m_name;
        var native = GetNativeClear();
        if (native == null) return null;
        iceFog = native.Clone();
        iceFog.m_name = "PerfectOceanExperience_IceFog";
        iceFog.m_default = false;
        // Cold but never freezing, by day or night.
        iceFog.m_isCold = true;
        iceFog.m_isFreezing = false;
        iceFog.m_isFreezingAtNight = false;
        iceFog.m_fogDensityNight = iceFog.m_fogDensityMorning =
            iceFog.m_fogDensityDay = iceFog.m_fogDensityEvening = .029f;
        var ice = new Color(.85f, .87f, .89f, 1f);
        var frostedNight = new Color(.40f, .43f, .47f, 1f);
        iceFog.m_fogColorDay = iceFog.m_fogColorMorning = iceFog.m_fogColorEvening = ice;
        iceFog.m_fogColorSunDay = iceFog.m_fogColorSunMorning = iceFog.m_fogColorSunEvening = ice;
        iceFog.m_fogColorNight = iceFog.m_fogColorSunNight = frostedNight;
        iceFog.m_lightIntensityDay *= .66f;
        iceFog.m_cloudOpacityNight = iceFog.m_cloudOpacityMorning =
            iceFog.m_cloudOpacityDay = iceFog.m_cloudOpacityEvening = .90f;
        iceFog.m_rainCloudAlpha = 0f;
        iceFog.m_psystems = Array.Empty<GameObject>();
        iceFog.m_envObject = null;
        environment!.m_environments.Add(iceFog);
        return iceFog.m_name;
    }

    private string? GetSeaHail()
    {
        if (seaHail != null) return seaHail.m_name;
        var native = GetNativeClear();
        if (native == null) return null;
        seaHail = native.Clone();
        seaHail.m_name = "PerfectOceanExperience_SeaHail";
        seaHail.m_default = false;
        seaHail.m_cloudOpacityNight = seaHail.m_cloudOpacityMorning =
            seaHail.m_cloudOpacityDay = seaHail.m_cloudOpacityEvening = 1f;
        seaHail.m_rainCloudAlpha = .8f;
        seaHail.m_lightIntensityDay *= .56f;
        seaHail.m_windMin = .73f;
        seaHail.m_windMax = .96f;
        seaHail.m_fogDensityNight = seaHail.m_fogDensityMorning =
            seaHail.m_fogDensityDay = seaHail.m_fogDensityEvening = .016f;
        seaHail.m_psystems = Array.Empty<GameObject>();
        seaHail.m_envObject = null;
        environment!.m_environments.Add(seaHail);
        return seaHail.m_name;
    }

    private string? GetLightningStorm()
    {
        if (lightningStorm != null) return lightningStorm.m_name;
        // Unlike the Clear-based clones, this keeps the native storm's particle systems and
        // environment object.
        var native = FindNativeStorm(environment!);
        if (native == null) return null;
        lightningStorm = native.Clone();
        lightningStorm.m_name = "PerfectOceanExperience_LightningStorm";
        lightningStorm.m_default = false;
        lightningStorm.m_windMin = .88f;
        lightningStorm.m_windMax = 1f;
        lightningStorm.m_rainCloudAlpha = 1f;
        lightningStorm.m_lightIntensityDay *= .58f;
        environment!.m_environments.Add(lightningStorm);
        return lightningStorm.m_name;
    }

    private string? GetWaterspoutRain()
    {
        if (waterspoutRain != null) return waterspoutRain.m_name;
        // Prefers a wet Rain entry and falls back to wet LightRain.
        var native = environment!.m_environments.Find(entry => entry.m_isWet &&
            string.Equals(entry.m_name, "Rain", StringComparison.OrdinalIgnoreCase)) ??
            environment.m_environments.Find(entry => entry.m_isWet &&
                string.Equals(entry.m_name, "LightRain", StringComparison.OrdinalIgnoreCase));
        if (native == null) return null;
        waterspoutRain = native.Clone();
        waterspoutRain.m_name = WaterspoutRain;
        waterspoutRain.m_default = false;
        environment.m_environments.Add(waterspoutRain);
        return waterspoutRain.m_name;
    }

    private void Restore()
    {
        // Reverts only if the debug environment still holds the applied name, leaving other
        // writers' values alone.
        if (applied != null && environment && environment.m_debugEnv == applied)
        {
            environment.m_debugEnv = previous;
            if (!smoothTransition) environment.ForceInstantEnvironmentSwitch();
        }
        // Tracking is reset even when nothing was reverted, which also ends a yield.
        applied = null; previous = null; yielded = false; smoothTransition = false;
    }

    public void Clear()
    {
        // Restoring first keeps the debug environment from pointing at a clone that is about to be
        // removed.
        Restore();
        if (environment && clearSky != null) environment.m_environments.Remove(clearSky);
        if (environment && waterspoutRain != null) environment.m_environments.Remove(waterspoutRain);
        if (environment && lightningStorm != null) environment.m_environments.Remove(lightningStorm);
        if (environment && poisonOvercast != null) environment.m_environments.Remove(poisonOvercast);
        if (environment && iceFog != null) environment.m_environments.Remove(iceFog);
        if (environment && seaHail != null) environment.m_environments.Remove(seaHail);
        // Nulled clones are rebuilt on the next non-natural Update.
        environment = null; clearSky = null; waterspoutRain = null; lightningStorm = null;
        poisonOvercast = null; iceFog = null; seaHail = null;
    }
}
