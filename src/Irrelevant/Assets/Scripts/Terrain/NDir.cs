using System;

namespace Irrelevant.Assets.Scripts.Terrain
{
    // Index into array for N-side
    enum NDir { Above, Right, Below, Left }
}
