// Stand-in for the game's environment (assembly_valheim): EnvMan applies the current weather
// every frame through SetEnv, which reads the sun's day fraction once, and records what it applied;
// mist emitters update every frame. The time of day and the weather are the host's.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name;
    public float m_fogDensityDay, m_fogDensityNight, m_fogDensityMorning, m_fogDensityEvening, m_rainCloudAlpha;
    public GameObject[] m_psystems;
    public GameObject m_envObject;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public EnvSetup m_currentEnv;
    /// <summary>Day fraction of the world clock: 0 midnight, 0.5 noon.</summary>
    public float m_dayFraction = 0.8f;
    private float m_smoothDayFraction;
    public EnvSetup m_appliedEnv;
    public float m_appliedDayFraction, m_appliedDayWeight;

    private void Awake() { instance = this; }

    private void Update()
    {
        m_smoothDayFraction = m_dayFraction;
        float day = m_dayFraction > 0.3f && m_dayFraction < 0.7f ? 1f : 0f;
        SetEnv(m_currentEnv, day, m_dayFraction < 0.2f || m_dayFraction > 0.85f ? 1f : 0f, 0f, 1f - day, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        float sun = m_smoothDayFraction;
        m_appliedEnv = env;
        m_appliedDayWeight = dayInt;
        m_appliedDayFraction = sun;
    }
}

public class ParticleMist : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MistEmitter : MonoBehaviour
{
    private ParticleSystem m_psystem;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (!m_psystem) m_psystem = GetComponentsInChildren<ParticleSystem>(true) is ParticleSystem[] all && all.Length > 0 ? all[0] : null; }
}

public class DistantFogEmitter : MonoBehaviour
{
    private ParticleSystem[] m_psystems;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (m_psystems == null) m_psystems = GetComponentsInChildren<ParticleSystem>(true); }
}
