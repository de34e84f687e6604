// Stand-in for Amplify Color (AmplifyColorBase, AmplifyColorEffect, namespace AmplifyColor), a
// colour-grading camera effect: a component that keeps its LUT texture and blend amount.
// Nothing is drawn here.
using UnityEngine;

namespace AmplifyColor
{
    /// <summary>Unused here; the game names the namespace in a using line, and a namespace needs a type.</summary>
    public enum Quality { }
}

public class AmplifyColorBase : MonoBehaviour
{
    public Texture LutTexture;
    public float BlendAmount;
}

public class AmplifyColorEffect : AmplifyColorBase { }
