using UnityEngine;

/// <summary>The precision rotation panel: the angle one step of a rotation drag turns by.</summary>
public class PreciseRotationUI : PrecisionToolUIBase
{
    [SerializeField] private float _rotationStepUnit = 15f;

    public float RotationStepUnit
    {
        get { return _rotationStepUnit; }
        set { _rotationStepUnit = value; }
    }
}
