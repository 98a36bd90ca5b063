using System;
using UnityEngine;

namespace RiskOfInvincible.Visuals;

/// <summary>Scales a model's visual pivot to a standing height given in inches (71 = 5 ft 11 in = 1.80 m).</summary>
public static class SurvivorHeight
{
    const float MetresPerInch = 0.0254f;
    /// <summary>The sole lies this far below the ankle (Foot.L/Foot.R) joint, in asset metres.</summary>
    const float SoleBelowAnkle = 0.075f;

    /// <summary>
    /// The standing height is the mesh top above idleSole, matched in the owner's space: any scale between
    /// the owner and the pivot's parent is undone. Only the pivot's uniform localScale is set.
    /// </summary>
    public static void Apply(Transform pivot, Mesh mesh, string[] boneNames, float height, bool display, Transform owner, float idleSole)
    {
        float standing = mesh.bounds.max.y - idleSole;
        if (!(standing > 0.01f)) return;
        float between = pivot.parent ? pivot.parent.lossyScale.y / (owner ? owner.lossyScale.y : 1f) : 1f;
        pivot.localScale = Vector3.one * (height * MetresPerInch / standing / between);
    }

    /// <summary>
    /// The lowest sole in pivot space: the lower ankle minus SoleBelowAnkle, on the clip's first frame, or its
    /// last for a display (which comes to rest on the end of its clip); fallbackClip when clip is missing.
    /// </summary>
    public static float IdleSole(PrivateModelAsset.Data asset, string clip, bool display, string fallbackClip)
    {
        var source = Array.Find(asset.Clips, c => c.Name == clip) ?? Array.Find(asset.Clips, c => c.Name == fallbackClip) ?? asset.Clips[0];
        var frame = source.Frames[display ? source.Frames.Length - 1 : 0];
        var position = new Vector3[frame.Length];
        var rotation = new Quaternion[frame.Length];
        float sole = float.PositiveInfinity;
        for (int i = 0; i < frame.Length; i++)
        {
            int parent = asset.Parents[i];
            position[i] = parent < 0 ? frame[i].Position : position[parent] + rotation[parent] * frame[i].Position;
            rotation[i] = parent < 0 ? frame[i].Rotation : rotation[parent] * frame[i].Rotation;
            if (asset.BoneNames[i] is "Foot.L" or "Foot.R") sole = Mathf.Min(sole, position[i].y - SoleBelowAnkle);
        }
        return float.IsInfinity(sole) ? 0f : sole;
    }
}
