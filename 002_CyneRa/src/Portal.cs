/*
 * Tints a group of particle systems and renderers with one colour and starts playback, and
 * separately fires a single activation particle through Activate. particleSystems is what gets
 * recoloured, while allParticleSystems is what gets played, so a system can play without being
 * tinted.
 */
using UnityEngine;

//colourizes a portal for a given ghost
public class Portal : MonoBehaviour
{

    public ParticleSystem[] particleSystems;
    public Renderer[] particleRenderers;
    public ParticleSystem activationParticle;
    public ParticleSystem[] allParticleSystems;

    //sets the skin rainbow to be colour and fires on emmitter
    public void SetColourAndActivate(Color colour)
    {
        foreach (ParticleSystem ps in particleSystems)
        {
            // MainModule and TrailModule are struct handles that forward to the system, so
            // assigning through these locals changes the particle system itself.
            ParticleSystem.MainModule main = ps.main;
            main.startColor = colour;

            ParticleSystem.TrailModule trails = ps.trails;

            // Trail colours are only set on systems whose trails are already enabled.
            if (trails.enabled)
            {
                trails.colorOverLifetime = colour;
                trails.colorOverTrail = colour;
            }
        }

        if (particleRenderers.Length > 0)
        {
            foreach (Renderer r in particleRenderers)
            {
                r.material.color = colour;
            }
        }

        foreach (ParticleSystem ps in allParticleSystems)
        {
            ps.Play();
        }
    }

    public void Activate()
    {
        activationParticle.Play();
    }
}
