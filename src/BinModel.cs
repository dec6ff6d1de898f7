/*
 * Builds and animates a procedurally modelled trash can attached to a furniture object. The
 * constructor merges BinDesign parts into meshes, hangs the lid and pedal on their own pivots,
 * adds an amber point light and configures the furniture's existing InteractTrigger. Afterwards
 * the caller passes frame time to Animate, which swings the lid toward the angle set by
 * PlayEmptyAnimation. State reaches the bin through SetContentsReady, SetFee and SetReady. Every
 * mesh and material created here is recorded, so Dispose can destroy them along with the root
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LostAndFound;

internal sealed class BinModel : IDisposable
{
    /// <summary>
    /// Lid speeds in degrees per second. Opening to 78° at 360°/s takes about 0.22 s; closing from
    /// 78° at 220°/s takes about 0.35 s.
    /// </summary>
    private const float OpenSpeed = 360f;
    private const float CloseSpeed = 220f;
    internal readonly GameObject Root;
    private readonly InteractTrigger trigger;
    private readonly Transform lidPivot;
    private readonly Transform pedalPivot;
    /// <summary>
    /// Meshes and materials are assets that are not destroyed together with Root, so each one
    /// created here is tracked for Dispose.
    /// </summary>
    private readonly List<Material> materials = new List<Material>();
    private readonly List<Mesh> meshes = new List<Mesh>();
    private Material lampMaterial;
    private Light lamp;
    /// <summary>
    /// lidAngle is the current lid rotation in degrees. openAngle and openUntil hold the target
    /// angle and the unscaled-time deadline set by PlayEmptyAnimation.
    /// </summary>
    private float lidAngle, openAngle, openUntil;
    /// <summary>
    /// A fixed point in the bin's local space, converted to world space, so it follows the
    /// furniture when it is moved or rotated.
    /// </summary>
    internal Vector3 OutletPosition => Root.transform.TransformPoint(new Vector3(0f, -0.15f, -0.57f));

    internal BinModel(Terminal terminal, Transform furniture)
    {
        Root = new GameObject("Lost and Found trash can");
        Root.transform.SetParent(furniture, false);
        // The search includes inactive children. The trigger belongs to the furniture rather than
        // to Root, so Dispose only disables it and does not destroy it.
        trigger = furniture.GetComponentInChildren<InteractTrigger>(true);
        try
        {
            lidPivot = Pivot("Lid pivot", BinDesign.LidHinge);
            pedalPivot = Pivot("Pedal pivot", BinDesign.PedalHinge);
            var unlit = Shader.Find("HDRP/Unlit");
            // With the unlit shader, the lamp material is created directly and must be tracked by
            // the next line. Otherwise Mat builds a black lit material and adds it to the list
            // itself, so the condition keeps it from being tracked twice.
            lampMaterial = unlit ? new Material(unlit) : Mat(Color.black, 0f, .5f);
            if (unlit) materials.Add(lampMaterial);
            var materialsByKind = new Dictionary<BinMaterial, Material>
            {
                [BinMaterial.Steel] = Mat(new Color(.25f, .30f, .32f), .65f, .55f),
                [BinMaterial.Interior] = Mat(new Color(.07f, .08f, .085f), .30f, .20f),
                [BinMaterial.Dark] = Mat(new Color(.035f, .045f, .05f), .10f, .35f),
                [BinMaterial.Amber] = Mat(new Color(.95f, .65f, .12f), .20f, .50f),
                [BinMaterial.Lens] = lampMaterial,
            };
            // Parts that share a pivot and a material are merged into one mesh, giving one
            // renderer per pivot-material pair. A material kind absent from the map throws, and
            // the catch below then disposes everything built so far.
            foreach (var group in BinDesign.Build().GroupBy(part => new { part.Pivot, part.Material }))
            {
                var data = new MeshData();
                foreach (var part in group)
                    data.Append(part.Mesh);
                var parent = group.Key.Pivot switch
                {
                    BinPivot.Lid => lidPivot,
                    BinPivot.Pedal => pedalPivot,
                    _ => Root.transform,
                };
                Renderer($"{group.Key.Pivot} {group.Key.Material}", parent, data, materialsByKind[group.Key.Material]);
            }
            var lampHead = new GameObject("Recovery ready lamp");
            lampHead.transform.SetParent(lidPivot, false);
            // The lid pivot sits at LidHinge under Root, so subtracting the hinge gives the lamp's
            // position relative to the lid. The light therefore tilts with the lid, raised 0.03
            // units above that point.
            lampHead.transform.localPosition = ToUnity(BinDesign.LampPosition - BinDesign.LidHinge) + Vector3.up * .03f;
            lamp = lampHead.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, .65f, .08f);
            lamp.range = .65f;
            lamp.intensity = 2f;
            lamp.shadows = LightShadows.None;
            // Puts the lamp in its no-contents state, so the material colours and the light are
            // set before the first update.
            SetContentsReady(false);
            trigger.hoverTip = HoverTip;
            trigger.disabledHoverTip = "Lost and Found unavailable";
            trigger.oneHandedItemAllowed = trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            trigger.interactCooldown = true;
            trigger.cooldownTime = 2f;
            // Copies the hover icon from the first other trigger under the terminal that has one,
            // and uses it for both the enabled and disabled states. If none has an icon, the
            // trigger keeps its own.
            foreach (var existing in terminal.GetComponentsInChildren<InteractTrigger>(true))
                if (existing != trigger && existing.hoverIcon)
                {
                    trigger.hoverIcon = existing.hoverIcon;
                    trigger.disabledHoverIcon = existing.hoverIcon;
                    break;
                }
        }
        catch
        {
            // A failure part-way through, such as a missing shader, destroys whatever was already
            // created and then rethrows.
            Dispose();
            throw;
        }
    }

    private static Vector3 ToUnity(System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    private Transform Pivot(string name, System.Numerics.Vector3 position)
    {
        var pivot = new GameObject(name).transform;
        pivot.SetParent(Root.transform, false);
        pivot.localPosition = ToUnity(position);
        return pivot;
    }
    private void Renderer(string name, Transform parent, MeshData data, Material material)
    {
        var mesh = new Mesh { name = "Lost and Found " + name };
        meshes.Add(mesh);
        mesh.SetVertices(data.Vertices.ConvertAll(ToUnity));
        mesh.SetNormals(data.Normals.ConvertAll(ToUnity));
        mesh.SetTriangles(data.Triangles, 0);
        mesh.RecalculateBounds();
        var child = new GameObject(name); child.transform.SetParent(parent, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    private Material Mat(Color color, float metallic, float smoothness)
    {
        // Falls back to the unlit shader, and throws if neither exists. Metallic and smoothness
        // are written only when the chosen shader has those properties.
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit");
        if (!shader) throw new InvalidOperationException("Cannot find ship model shader.");
        var material = new Material(shader);
        material.SetColor("_BaseColor", color);
        if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        materials.Add(material);
        return material;
    }

    internal void PlayEmptyAnimation(bool empty)
    {
        // An empty bin gives a short 24° twitch held for 0.30 s. Otherwise the lid opens to 78°
        // and stays open for 1.2 s before closing.
        openAngle = empty ? 24f : 78f;
        openUntil = Time.unscaledTime + (empty ? .30f : 1.2f);
    }
    internal void Animate(float deltaTime)
    {
        // Unscaled time keeps the animation independent of time scale. With deltaTime 0.02 at
        // 360°/s the lid gains 7.2° per frame and reaches 78° in 11 frames. After openUntil the
        // target drops to 0 and the lid closes at 220°/s. Once the lid has settled, the early
        // return skips all transform writes.
        var target = Time.unscaledTime < openUntil ? openAngle : 0f;
        if (Mathf.Approximately(lidAngle, target)) return;
        lidAngle = Mathf.MoveTowards(lidAngle, target, (target > lidAngle ? OpenSpeed : CloseSpeed) * deltaTime);
        lidPivot.localRotation = Quaternion.Euler(lidAngle, 0f, 0f);
        // The pedal turns the opposite way by a tenth of the lid angle, for example -7.8° when the
        // lid is at 78°.
        pedalPivot.localRotation = Quaternion.Euler(-lidAngle * .10f, 0f, 0f);
    }
    internal void SetContentsReady(bool hasContents)
    {
        // ContentsIndicator.IsLit decides from the flag and the current unscaled time, so each
        // call recomputes the lit state.
        var lit = ContentsIndicator.IsLit(hasContents, Time.unscaledTime);
        // The lit colour is scaled by 3 into an HDR value brighter than 1. The unlit colour is a
        // dark amber.
        var color = lit ? new Color(1f, .65f, .08f) * 3f : new Color(.055f, .035f, .01f);
        // Writes every colour property the shader exposes, so the same code serves both the unlit
        // lamp material and the lit fallback from Mat.
        foreach (var property in new[] { "_BaseColor", "_UnlitColor", "_Color" })
            if (lampMaterial.HasProperty(property)) lampMaterial.SetColor(property, color);
        if (lampMaterial.HasProperty("_EmissiveColor")) lampMaterial.SetColor("_EmissiveColor", lit ? color : Color.black);
        if (lampMaterial.HasProperty("_EmissiveExposureWeight")) lampMaterial.SetFloat("_EmissiveExposureWeight", 0f);
        lamp.enabled = lit;
    }
    internal void SetFee(int fee, int credits)
    {
        // Compares before assigning, so repeated calls with an unchanged fee and credit amount
        // leave the trigger untouched.
        var next = HoverTip + RecoveryFee.HoverLine(fee, credits);
        if (trigger.hoverTip != next) trigger.hoverTip = next;
    }
    internal void SetReady(bool ready)
    {
        trigger.interactable = ready;
        // While the bin is not ready, the disabled tip tells the player to wait until the ship
        // stops moving.
        trigger.disabledHoverTip = ready ? "Lost and Found unavailable" : "Wait until the ship stops moving";
    }
    private const string HoverTip = "Empty Lost and Found : [E]";
    public void Dispose()
    {
        // The lists are cleared after destroying their contents, so a second call does not destroy
        // the same assets again.
        if (trigger) trigger.interactable = false;
        if (Root) UnityEngine.Object.Destroy(Root);
        foreach (var material in materials) if (material) UnityEngine.Object.Destroy(material); materials.Clear();
        foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh); meshes.Clear();
    }
}
