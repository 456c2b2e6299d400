/*
 * Publishes the main camera's orientation and a scene light's orientation as global shader values.
 * Init must run first to capture Camera.main and the first Light found. Each
 * SetGlobalShaderProperties call then reads their current up and right vectors.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Models;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    static class ShaderHelper
    {
        /// <summary>
        /// Sets temp for use in vertex anim shader
        /// </summary>
        internal static void SetGlobalShaderProperties()
        {
            Shader.SetGlobalVector("_cameraUp", cameraTransform.up);
            Shader.SetGlobalVector("_cameraRight", cameraTransform.right);
            Shader.SetGlobalVector("_lightUp", lightTransform.up);
            Shader.SetGlobalVector("_lightRight", lightTransform.right);

            // This is the dot product with straight down: 1 when the light points down, 0 when it
            // is horizontal, and negative when it points upward.
            float lightDirectionAtten = Vector3.Dot(lightTransform.forward, -Vector3.up);
            Shader.SetGlobalFloat("_LightDirectionAtten", lightDirectionAtten);
        }

        internal static void Init()
        {
            Camera gameCam = Camera.main;
            cameraTransform = gameCam.transform;

            Light mainLight = UnityEngine.Object.FindObjectOfType(typeof(Light)) as Light;
            lightTransform = mainLight.transform;
        }


        static Transform cameraTransform;
        static Transform lightTransform;
    }
}
