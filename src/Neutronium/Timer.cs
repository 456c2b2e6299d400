using System;
using UnityEngine;

namespace Neutronium
{
    /// <summary>
    /// Starts disabled, so Update runs only after BeginCount or CountDown.
    /// </summary>
    public class Timer : MonoBehaviour
    {
        /// <summary>
        /// Callback to be invoked when the counter reaches zero.
        /// </summary>
        public Action onCounterFinishCallback
        {
            get;
            set;
        }

        /// <summary>
        /// The time passed so far.
        /// </summary>
        public float counter
        {
            // After CountDown this holds the remaining time, which can end slightly below zero.
            get { return m_counter; }
        }

        [SerializeField]
        private float m_counter;
        private bool m_countDown;

        /// <summary>
        /// Unity's awake.
        /// </summary>
        private void Awake()
        {
            this.enabled = false;
        }

        /// <summary>
        /// Begins a new count.
        /// </summary>
        public void BeginCount()
        {
            m_counter = 0;
            m_countDown = false;
            this.enabled = true;
        }

        /// <summary>
        /// Counts down to zero.
        /// </summary>
        /// <param name="countFrom">
        /// The number to count from.
        /// </param>
        public void CountDown(float countFrom)
        {
            m_counter = countFrom;
            m_countDown = true;
            this.enabled = true;
        }

        /// <summary>
        /// Unity's standard update.
        /// </summary>
        private void Update()
        {
            // decrease the counter.
            float dt = Time.deltaTime * 1.0f;
            
            if (m_countDown)
            {
                // Time.deltaTime is scaled, so a time scale of 0 stops the count.
                m_counter -= dt;

                // CountDown(0) fires on the next frame. The component disables itself, then the
                // callback runs once, so a callback that restarts the count keeps it running.
                if (m_counter <= 0f)
                {
                    this.enabled = false;

                    if (onCounterFinishCallback != null)
                        onCounterFinishCallback();
                }
            }
            else
                m_counter += dt;
        }
    }
}
