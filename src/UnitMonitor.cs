/*
 * MonoBehaviour with no fields or behaviour of its own.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;

[Serializable]
class UnitMonitor : MonoBehaviour
{
}
