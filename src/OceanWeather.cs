/*
 * Forces a chosen weather on the game's environment manager by writing an environment name into
 * its debug-environment field. Custom setups are built on first use by cloning the native "Clear",
 * "ThunderStorm", "Rain" or "LightRain" entries, then appended to the manager's environment list
 * and cached for that manager. Update must receive the current manager on every call, because a
 * different manager triggers Clear, which restores the old override and removes the added entries.
 * The replaced value is kept so it can be put back. Forcing pauses once another writer changes the
 * field, and resumes only after Natural resets the tracking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OceanPhenomena;

// Conditions reserved by non-weather features are forced locally.
// The native weather manager remains responsible for lightning timing and
// audio. Kind.Natural only restores any original override that was replaced,
// so both intentional weather and intentional silence survive live patching.
internal sealed class OceanWeather
{
    /// <summary>
    /// Requested weather. Natural stops forcing; WaterspoutRain, and any value the switch does not
    /// name, falls through to the rain clone.
    /// </summary>
    public enum Kind
    {
        Natural,
        AzureClear,
        MirageDry,
        WaterspoutRain,
        LightningStorm,
        PoisonOvercast,
        IceFog,
        SeaHail
    }

    private const string AzureClear = "PerfectOceanExperience_AzureClear";
    private const string WaterspoutRain = "PerfectOceanExperience_WaterspoutRain";

    /// <summary>
    /// Manager that owns the cached clones; each clone belongs only to this manager's list.
    /// </summary>
    private EnvMan environment;
    private EnvSetup clearSky;
    private EnvSetup waterspoutRain;
    private EnvSetup lightningStorm;
    private EnvSetup poisonOvercast;
    private EnvSetup iceFog;
    private EnvSetup seaHail;
    /// <summary>
    /// Debug-environment value seen before our first write, restored later; it may be null.
    /// </summary>
    private string previous;
    /// <summary>
    /// Name we last wrote, or null while nothing is being forced.
    /// </summary>
    private string applied;
    /// <summary>
    /// Set when another writer replaced our name; blocks forcing until Restore clears it.
    /// </summary>
    private bool yielded;
    /// <summary>
    /// Remembers whether the current override skipped the instant switch, so Restore reverts it the
    /// same way.
    /// </summary>
    private bool smoothTransition;

    public void Update(EnvMan current, Kind kind, bool smooth = false)
    {
        // Clear sets environment to null, so the new manager must be assigned after it, and the
        // cache restarts empty for that manager.
        if (environment != current)
        {
            Clear();
            environment = current;
        }
        // Unity's null check: a missing or destroyed manager ends the call after any cleanup.
        if (!environment) return;

        if (kind == Kind.Natural)
        {
            Restore();
            return;
        }
        if (applied != null && environment.m_debugEnv != applied)
        {
            // Another explicit debug or weather choice replaced ours; leave it
            // in place until the weather goes back to natural.
            applied = null;
            yielded = true;
        }
        if (yielded) return;

        // Each getter builds and caches its clone on first use and returns null when its source
        // entry is absent. MirageDry uses the native Clear entry itself, without a clone.
        string desired = kind switch
        {
            Kind.AzureClear => GetClearSky(),
            Kind.MirageDry => GetNativeClear()?.m_name,
            Kind.LightningStorm => GetLightningStorm(),
            Kind.PoisonOvercast => GetPoisonOvercast(),
            Kind.IceFog => GetIceFog(),
            Kind.SeaHail => GetSeaHail(),
            _ => GetWaterspoutRain()
        };
        // A missing source behaves like Natural rather than leaving a stale override.
        if (desired == null)
        {
            Restore();
            return;
        }
        // Same name as last time: skipping the write avoids forcing an instant switch on every
        // call.
        if (desired == applied) return;
        // Only the first override records previous, so going from IceFog to SeaHail still restores
        // the pre-forcing value, not the IceFog name.
        if (applied == null) previous = environment.m_debugEnv;
        applied = desired;
        smoothTransition = smooth;
        environment.m_debugEnv = desired;
        // With smooth set, the manager's own blending carries the change.
        if (!smooth) environment.ForceInstantEnvironmentSwitch();
    }

    /// <summary>
    /// Clone of Clear with every cloud opacity and rain-cloud alpha at zero, night fog at 55%, and
    /// no particle systems or environment object.
    /// </summary>
    private string GetClearSky()
    {
        if (clearSky != null) return clearSky.m_name;
        EnvSetup source = GetNativeClear();
        if (source == null) return null;

        clearSky = source.Clone();
        clearSky.m_name = AzureClear;
        clearSky.m_default = false;
        clearSky.m_cloudOpacityNight = 0f;
        clearSky.m_cloudOpacityMorning = 0f;
        clearSky.m_cloudOpacityDay = 0f;
        clearSky.m_cloudOpacityEvening = 0f;
        clearSky.m_rainCloudAlpha = 0f;
        clearSky.m_fogDensityNight *= 0.55f;
        clearSky.m_psystems = Array.Empty<GameObject>();
        clearSky.m_envObject = null;
        environment.m_environments.Add(clearSky);
        return clearSky.m_name;
    }

    /// <summary>
    /// First dry entry named Clear, ignoring case; Find yields null when there is none.
    /// </summary>
    private EnvSetup GetNativeClear() => environment.m_environments.Find(
        entry => !entry.m_isWet &&
                 string.Equals(entry.m_name, "Clear",
                               StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Static and given the manager explicitly; unlike the Clear lookup it does not filter on the
    /// wet flag.
    /// </summary>
    internal static EnvSetup FindNativeStorm(EnvMan env) =>
        env.m_environments.Find(entry => string.Equals(
            entry.m_name, "ThunderStorm", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Clear clone with full cloud cover at all four times of day, day light cut to 62% and no rain
    /// clouds or particles.
    /// </summary>
    private string GetPoisonOvercast()
    {
        if (poisonOvercast != null) return poisonOvercast.m_name;
        EnvSetup source = GetNativeClear();
        if (source == null) return null;

        poisonOvercast = source.Clone();
        poisonOvercast.m_name = "PerfectOceanExperience_PoisonOvercast";
        poisonOvercast.m_default = false;
        poisonOvercast.m_cloudOpacityNight = 1f;
        poisonOvercast.m_cloudOpacityMorning = 1f;
        poisonOvercast.m_cloudOpacityDay = 1f;
        poisonOvercast.m_cloudOpacityEvening = 1f;
        poisonOvercast.m_lightIntensityDay *= 0.62f;
        poisonOvercast.m_rainCloudAlpha = 0f;
        poisonOvercast.m_psystems = Array.Empty<GameObject>();
        poisonOvercast.m_envObject = null;
        environment.m_environments.Add(poisonOvercast);
        return poisonOvercast.m_name;
    }

    /// <summary>
    /// Clear clone marked cold but not freezing, with an even fog density of 0.029, pale fog by
    /// day, darker fog at night, day light at 66% and clouds at 0.9.
    /// </summary>
    private string GetIceFog()
    {
        if (iceFog != null) return iceFog.m_name;
        EnvSetup source = GetNativeClear();
        if (source == null) return null;

        iceFog = source.Clone();
        iceFog.m_name = "PerfectOceanExperience_IceFog";
        iceFog.m_default = false;
        iceFog.m_isCold = true;
        iceFog.m_isFreezing = false;
        iceFog.m_isFreezingAtNight = false;
        // A chained assignment gives all four times of day the same density.
        iceFog.m_fogDensityNight = iceFog.m_fogDensityMorning =
            iceFog.m_fogDensityDay = iceFog.m_fogDensityEvening = 0.029f;
        Color light = new Color(0.85f, 0.87f, 0.89f, 1f);
        Color dark = new Color(0.40f, 0.43f, 0.47f, 1f);
        iceFog.m_fogColorDay = iceFog.m_fogColorMorning =
            iceFog.m_fogColorEvening = light;
        iceFog.m_fogColorSunDay = iceFog.m_fogColorSunMorning =
            iceFog.m_fogColorSunEvening = light;
        iceFog.m_fogColorNight = iceFog.m_fogColorSunNight = dark;
        iceFog.m_lightIntensityDay *= 0.66f;
        iceFog.m_cloudOpacityNight = iceFog.m_cloudOpacityMorning =
            iceFog.m_cloudOpacityDay = iceFog.m_cloudOpacityEvening = 0.9f;
        iceFog.m_rainCloudAlpha = 0f;
        iceFog.m_psystems = Array.Empty<GameObject>();
        iceFog.m_envObject = null;
        environment.m_environments.Add(iceFog);
        return iceFog.m_name;
    }

    /// <summary>
    /// Clear clone with full clouds, rain-cloud alpha 0.8, day light at 56%, wind between 0.73 and
    /// 0.96, and fog density 0.016 throughout.
    /// </summary>
    private string GetSeaHail()
    {
        if (seaHail != null) return seaHail.m_name;
        EnvSetup source = GetNativeClear();
        if (source == null) return null;

        seaHail = source.Clone();
        seaHail.m_name = "PerfectOceanExperience_SeaHail";
        seaHail.m_default = false;
        seaHail.m_cloudOpacityNight = seaHail.m_cloudOpacityMorning =
            seaHail.m_cloudOpacityDay = seaHail.m_cloudOpacityEvening = 1f;
        seaHail.m_rainCloudAlpha = 0.8f;
        seaHail.m_lightIntensityDay *= 0.56f;
        seaHail.m_windMin = 0.73f;
        seaHail.m_windMax = 0.96f;
        seaHail.m_fogDensityNight = seaHail.m_fogDensityMorning =
            seaHail.m_fogDensityDay = seaHail.m_fogDensityEvening = 0.016f;
        seaHail.m_psystems = Array.Empty<GameObject>();
        seaHail.m_envObject = null;
        environment.m_environments.Add(seaHail);
        return seaHail.m_name;
    }

    /// <summary>
    /// Cloned from ThunderStorm and, unlike the other clones, keeps its particle systems and
    /// environment object. Wind is 0.88 to 1, rain clouds are opaque and day light is at 58%.
    /// </summary>
    private string GetLightningStorm()
    {
        if (lightningStorm != null) return lightningStorm.m_name;
        EnvSetup native = FindNativeStorm(environment);
        if (native == null) return null;

        lightningStorm = native.Clone();
        lightningStorm.m_name = "PerfectOceanExperience_LightningStorm";
        lightningStorm.m_default = false;
        lightningStorm.m_windMin = 0.88f;
        lightningStorm.m_windMax = 1f;
        lightningStorm.m_rainCloudAlpha = 1f;
        lightningStorm.m_lightIntensityDay *= 0.58f;
        environment.m_environments.Add(lightningStorm);
        return lightningStorm.m_name;
    }

    /// <summary>
    /// Prefers a wet "Rain" entry and falls back to a wet "LightRain" one. The clone is only
    /// renamed, not retuned.
    /// </summary>
    private string GetWaterspoutRain()
    {
        if (waterspoutRain != null) return waterspoutRain.m_name;
        EnvSetup source = environment.m_environments.Find(entry =>
            entry.m_isWet && string.Equals(entry.m_name, "Rain",
                                           StringComparison.OrdinalIgnoreCase));
        if (source == null)
            source = environment.m_environments.Find(entry =>
                entry.m_isWet && string.Equals(entry.m_name, "LightRain",
                                               StringComparison.OrdinalIgnoreCase));
        if (source == null) return null;

        waterspoutRain = source.Clone();
        waterspoutRain.m_name = WaterspoutRain;
        waterspoutRain.m_default = false;
        environment.m_environments.Add(waterspoutRain);
        return waterspoutRain.m_name;
    }

    /// <summary>
    /// Writes previous back only if the manager still shows our name, so a foreign override stays
    /// in place. All tracking, including yielded, is then reset, letting the next non-Natural
    /// Update force again.
    /// </summary>
    private void Restore()
    {
        if (applied != null && environment &&
            environment.m_debugEnv == applied)
        {
            environment.m_debugEnv = previous;
            if (!smoothTransition) environment.ForceInstantEnvironmentSwitch();
        }
        applied = null;
        previous = null;
        yielded = false;
        smoothTransition = false;
    }

    /// <summary>
    /// Restore runs first, while environment still points at the manager that holds the clones.
    /// Nulling the cache makes the next manager build fresh copies.
    /// </summary>
    public void Clear()
    {
        Restore();
        if (environment && clearSky != null)
            environment.m_environments.Remove(clearSky);
        if (environment && waterspoutRain != null)
            environment.m_environments.Remove(waterspoutRain);
        if (environment && lightningStorm != null)
            environment.m_environments.Remove(lightningStorm);
        if (environment && poisonOvercast != null)
            environment.m_environments.Remove(poisonOvercast);
        if (environment && iceFog != null)
            environment.m_environments.Remove(iceFog);
        if (environment && seaHail != null)
            environment.m_environments.Remove(seaHail);
        environment = null;
        clearSky = null;
        waterspoutRain = null;
        lightningStorm = null;
        poisonOvercast = null;
        iceFog = null;
        seaHail = null;
    }
}
