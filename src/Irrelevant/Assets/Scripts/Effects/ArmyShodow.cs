/*
 * Interfaces for objects that fade: an IFadable exposes its GameObject, fade rate, amount and
 * direction, and an IFadeCondition maps the camera position to an int.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;



namespace Irrelevant.Assets.Scripts.Effects
{
	using Terrain;
	using CoreTypes;
	using CoreGame.Settlements;
	using CoreGame.Battle;

    public interface IFadable
    {
        GameObject gameObject { get; }
        float fadeRate { get; }

        float fadeAmount { get; set; }
        int fadeDirection { get; set; }

        IFadeCondition condition { get; }

        void UseFadableMaterials(bool toggle);
    }

    public interface IFadeCondition
    {
        int Check(Vector3 cameraPos);
    }
}
