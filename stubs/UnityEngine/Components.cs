// Stand-in for the Unity engine (UnityEngine), which no registry serves: not Unity's code.
// Renderers keep their material properties and draw nothing; cameras only stand in the
// scene; the particle system ages, moves and emits plain particles. Only the members that
// this project's components, its example and its tests call.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Shader
    {
        private static readonly Dictionary<string, int> m_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!m_ids.TryGetValue(name, out int id))
            {
                id = m_ids.Count + 1;
                m_ids[name] = id;
            }
            return id;
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public void SetFloat(int nameID, float value)
        {
            m_floats[nameID] = value;
        }

        public float GetFloat(int nameID) => m_floats.TryGetValue(nameID, out float value) ? value : 0f;

        internal void CopyTo(MaterialPropertyBlock destination)
        {
            destination.m_floats.Clear();
            foreach (KeyValuePair<int, float> entry in m_floats)
            {
                destination.m_floats[entry.Key] = entry.Value;
            }
        }
    }

    public class Material : Object
    {
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock m_properties = new MaterialPropertyBlock();

        public bool enabled = true;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            m_properties.CopyTo(dest);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyTo(m_properties);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material sharedMaterial;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public Material material;
        public bool useWorldSpace;

        public int positionCount
        {
            get => m_positions.Length;
            set => System.Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Camera : Behaviour
    {
        // The first active camera tagged MainCamera.
        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        // Nothing renders here, so no camera is ever the one rendering.
        public static Camera current => null;

        public static Camera[] allCameras => UnityHost.Enabled<Camera>();
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmitting
    }

    // Particles in world space: they age, die, move by their velocity, and spawn at
    // the system's position at emissionRate per second while emitting.
    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float rotation;
            public float startLifetime;
            public float remainingLifetime;
            public uint randomSeed;
        }

        private static readonly System.Random m_seeds = new System.Random(1);
        private readonly List<Particle> m_particles = new List<Particle>();
        private float m_emitDebt;

        public float emissionRate = 10f;
        public float startLifetime = 5f;

        public bool isEmitting { get; private set; } = true;
        public int particleCount => m_particles.Count;

        public int GetParticles(Particle[] particles)
        {
            int count = System.Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            m_particles.AddRange(particles.Take(size));
        }

        /// <summary>
        /// Both arguments are ignored: only this system stops emitting and its particles keep
        /// living, whereas Unity with withChildren true also stops the child systems.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
        }

        /// <summary>
        /// Unlike Unity's Emit, which applies the system's start speed, rotation and shape
        /// settings, this one places every particle exactly at the system's position with zero
        /// velocity and rotation.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                m_particles.Add(new Particle
                {
                    position = transform.position,
                    startLifetime = startLifetime,
                    remainingLifetime = startLifetime,
                    randomSeed = (uint)m_seeds.Next()
                });
            }
        }

        internal void Simulate(float deltaTime)
        {
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle particle = m_particles[i];
                particle.remainingLifetime -= deltaTime;
                particle.position += particle.velocity * deltaTime;
                if (particle.remainingLifetime > 0f)
                {
                    m_particles[i] = particle;
                }
                else
                {
                    m_particles.RemoveAt(i);
                }
            }
            if (isEmitting)
            {
                m_emitDebt += emissionRate * deltaTime;
                int spawned = (int)m_emitDebt;
                m_emitDebt -= spawned;
                Emit(spawned);
            }
        }
    }
}
