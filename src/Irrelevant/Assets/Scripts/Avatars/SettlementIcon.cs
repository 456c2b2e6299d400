/*
 * Shows a settlement's billboard icon that fades in as the camera moves away and fades out as it
 * comes close. The constructor builds the icon inactive and places it; Update must then run each
 * frame with the camera distance. During a fade the icon draws with its own copy of the material
 * so that writing _Alpha leaves the shared material untouched, and the copy is destroyed when the
 * fade ends.
 */
namespace Irrelevant.Assets.Scripts.Avatars
{
    public class SettlementIcon
    {
        UnityEngine.GameObject m_object;
        UnityEngine.Material m_material;
        UnityEngine.Material m_currentMaterial;
        float m_alpha;
        /// <summary>
        /// Fade direction: 1 while fading in, -1 while fading out, 0 when idle.
        /// </summary>
        int m_fadeDir;
        /// <summary>
        /// Camera distance at which the icon switches; it fades in above 105% of it and out below
        /// 95%, so with the default 1800 it appears beyond 1890 and hides inside 1710.
        /// </summary>
        float m_fadeDistance = iconFadeDistance;
        Irrelevant.Assets.Scripts.UI.Misc.Billboard m_billboard;

        const float iconFadeDistance = 1800.0f;
        /// <summary>
        /// Alpha change per second of real time, so a full fade takes about 1 / 1.5 = 0.67 seconds.
        /// </summary>
        const float iconFadeRate = 1.5f;

        public SettlementIcon(Irrelevant.Assets.Scripts.CoreGame.Settlements.Settlement settlement)
        {
            m_object = UnityEngine.Object.Instantiate(settlement.SettlementDescription.GetIconPrefab()) as UnityEngine.GameObject;
            m_object.layer = UnityEngine.LayerMask.NameToLayer("NoGlobalFog");
            var sharedMat = m_object.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial;
            m_material = settlement.Owner.SymbolSet.GetPrimaryColorMat(sharedMat);
            m_material.renderQueue = 3021; // Just after normal transparent queue.
            m_currentMaterial = m_material; // Not fade-able
            m_object.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = m_material;

            m_billboard = m_object.AddComponent<Irrelevant.Assets.Scripts.UI.Misc.Billboard>();
            m_billboard.floatingRadius = settlement.Base.GetRadius();

            // The icon starts hidden with alpha 0; UpdateIconFade activates it once the camera is
            // far enough away.
            Irrelevant.Assets.Scripts.UnityUtils.ObjectHelper.Deactivate(m_object);

            PositionIcon(settlement.WorldPos);
        }

        public float Alpha
        {
            get { return m_alpha; }
        }

        public float Scale
        {
            get { return m_billboard.scale; }
        }

        public float FadeDistance
        {
            get { return m_fadeDistance; }
            set { m_fadeDistance = value; }
        }

        public void Destroy()
        {
            if (null != m_object)
            {
                UnityEngine.Object.Destroy(m_object);
                m_object = null;
            }
        }

        public void PositionIcon(UnityEngine.Vector3 settlementPos)
        {
            UnityEngine.Vector3 iconPos = settlementPos;
            // Lifts the icon 5 units above the settlement's position.
            iconPos.y += 5.0f;
            m_billboard.basePosition = iconPos;
        }

        public void SetFadableIconMaterial()
        {
            // Each fade gets a fresh copy, which SetNormalIconMaterial destroys, so only one copy
            // exists at a time.
            m_currentMaterial = new UnityEngine.Material(m_material);

            m_object.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = m_currentMaterial;
        }

        public void SetNormalIconMaterial()
        {
            // The shared material must never be destroyed, only a copy made for fading.
            if (m_currentMaterial != m_material)
            {
                UnityEngine.Object.Destroy(m_currentMaterial);
            }
            m_currentMaterial = m_material;

            m_object.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = m_currentMaterial;
        }

        /// <summary>
        /// d2c is the camera distance that UpdateIconFade compares against FadeDistance.
        /// </summary>
        public void Update(float deltaRealTime, float d2c)
        {
            UpdateIconFade(deltaRealTime, d2c);
        }

        /// <summary>
        /// Updates the icons's alpha based on distance and fade timer.
        /// </summary>
        void UpdateIconFade(float deltaRealTime, float distFromCam)
        {
            // When idle, alpha is exactly 1 (shown) or 0 (hidden), so the exact comparison below
            // tells which fade to start.
            if (0 == m_fadeDir)
            {
                if (1.0f == m_alpha)
                {
                    if (distFromCam < m_fadeDistance * 0.95f)
                    {
                        SetFadableIconMaterial();
                        m_fadeDir = -1;
                        m_alpha = 1.0f;
                        m_currentMaterial.SetFloat("_Alpha", m_alpha);
                    }
                }
                else if (distFromCam > m_fadeDistance*1.05f)
                {
                    // Fading in starts from alpha 0, and the object must be activated first so
                    // that it can draw.
                    SetFadableIconMaterial();
                    m_alpha = 0.0f;
                    m_currentMaterial.SetFloat("_Alpha", m_alpha);
                    m_fadeDir = 1;
                    Irrelevant.Assets.Scripts.UnityUtils.ObjectHelper.Activate(m_object);
                }
            }
            else
            {
                // For example, at 60 fps with fadeDir 1, alpha rises by about 0.025 per frame.
                m_alpha += deltaRealTime * iconFadeRate * (float)m_fadeDir;

                if (m_alpha >= 1.0f)
                {
                    m_alpha = 1.0f;
                    m_fadeDir = 0;
                    SetNormalIconMaterial();
                }
                else if (m_alpha <= 0.0f)
                {
                    // Once fully faded out, the icon is deactivated as well as set back to the
                    // shared material.
                    m_alpha = 0.0f;
                    m_fadeDir = 0;
                    Irrelevant.Assets.Scripts.UnityUtils.ObjectHelper.Deactivate(m_object);
                    SetNormalIconMaterial();
                }
                else
                {
                    m_currentMaterial.SetFloat("_Alpha", m_alpha);
                }
            }
        }

        public bool Visible
        {
            // Unity's isVisible is true when any camera renders the mesh.
            get { return 0.0f != Alpha && m_object.activeInHierarchy && m_object.GetComponent<UnityEngine.MeshRenderer>().isVisible; }
        }
    }
} // namespace
