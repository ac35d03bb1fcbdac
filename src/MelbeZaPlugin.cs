/*
 * Turns the vanilla bear into a creature that can be tamed, bred and ridden, by using Harmony to
 * patch Valheim types and by editing prefabs at two points in time. A prefix on ZNetScene.Awake
 * clones a cub from the bear before the scene registers its prefabs. The same prefix gives the
 * bear prefab Tameable and Procreation seeded from the Lox, plus a hidden logical saddle cloned
 * from the Lox Sadle. A coroutine then runs once a second to set food lists, create a dedicated
 * saddle item and recipe from SaddleLox, assign that saddle to bears and show or hide a saddle
 * mesh on each loaded bear. Other patches handle Alt+E mounting, hover text, mounted attacks and
 * level-3 steering, and FixedUpdate shrinks and pushes level-3 mounts using static fields shared
 * with the controls patch.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MelbeZa
{
    /// <summary>
    /// The GUID is also passed to Harmony as its instance id in Awake. BepInProcess limits loading
    /// to the named game executable.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class MelbeZaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "lorralio.tameable_and_breadable_and_ridable_bear";
        public const string PluginName = "lorralio-tameable_and_breadable_and_ridable_bear";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Taming and fed times are in seconds and are written onto the bear's Tameable in
        /// ConfigureBearCoreBeforeSceneAwake.
        /// </summary>
        private const float TamingTime = 60f;
        private const float FedDuration = 300f;
        /// <summary>
        /// GrowTime goes to the cub's Growup, MaxNearbyBears to Procreation.m_maxCreatures, and the
        /// two pregnancy values to Procreation as they stand.
        /// </summary>
        private const float GrowTime = 60f;
        private const int MaxNearbyBears = 5;
        private const float PregnancyChance = 0.66f;
        private const float PregnancyDuration = 90f;
        /// <summary>
        /// CubScale multiplies the cub's local scale. SetupBearRiding also uses it as the upward
        /// offset of the rider mount point, so that point sits 0.55 units above the anchor bone.
        /// </summary>
        private const float CubScale = 0.55f;

        /// <summary>
        /// Bears are recognised by a case-insensitive prefix match on this name. Spawned copies
        /// named "Bjorn(Clone)" therefore match, while the cub prefab name does not.
        /// </summary>
        private const string BearPrefabName = "Bjorn";
        private const string LoxPrefabName = "Lox";
        private const string CubPrefabName = "lorralio_BearCub";
        /// <summary>
        /// The Sadle.Awake prefix matches this name as an ordinal prefix, so only the logical
        /// saddles cloned onto bears get their references filled.
        /// </summary>
        private const string SaddleObjectName = "lorralio_BearSaddle";
        private const string SaddleVisualName = "lorralio_BearSaddleVisual";
        private const string MountPointName = "lorralio_BearMountPoint";

        /// <summary>
        /// The item prefab name is both the ObjectDB lookup key that shows whether the dedicated
        /// saddle already exists and the string hashed for the ZNetScene named-prefab entry.
        /// </summary>
        private const string BearSaddleItemPrefabName = "lorralio_BearSaddleItem";
        private const string BearSaddleItemDisplayName = "Bear Saddle";
        private const string BearSaddleItemDescription = "A sturdy saddle made for riding a tamed bear.";
        private const string BearSaddleRecipeName = "Recipe_lorralio_BearSaddle";
        /// <summary>
        /// The mounted level-3 bear is scaled down to this world scale on x when its world scale is
        /// above 1.251.
        /// </summary>
        private const float Level3MountedScaleCap = 1.25f;

        private static readonly string[] FoodPrefabNames = new string[] { "Blueberries", "Honey", "RawMeat", "DeerMeat" };
        private static bool ridingDiagnosticsDumped = false;
        /// <summary>
        /// Maps a bear GameObject instance id to its saddle mesh. Entries whose object has been
        /// destroyed compare equal to null under Unity and are removed on the next lookup.
        /// </summary>
        private static readonly Dictionary<int, GameObject> saddleVisualCache = new Dictionary<int, GameObject>();
        /// <summary>
        /// int.MinValue means no ObjectDB has yet had its known recipes refreshed for the saddle.
        /// </summary>
        private static int customSaddleConfiguredDbId = int.MinValue;

        /// <summary>
        /// These four fields are written by the Sadle controls postfix and read by the FixedUpdate
        /// fallback. An id of -1 and a time of -999 mean there has been no input yet, and the
        /// fallback ignores input older than 0.2 seconds.
        /// </summary>
        private static int mountedBearControlId = -1;
        private static Vector3 mountedBearDesiredDirection = Vector3.zero;
        private static bool mountedBearWantsRun = false;
        private static float mountedBearControlTime = -999f;
        /// <summary>
        /// Holds the mount instance ids that have already logged their level-3 diagnostic line, so
        /// each mount logs it once.
        /// </summary>
        private static readonly HashSet<int> mountedBearDiagnosticsLogged = new HashSet<int>();
        /// <summary>
        /// Holds the single mount that is currently rescaled, with its local scale from before the
        /// change, so RestoreLevel3MountedScale can put it back.
        /// </summary>
        private static Character level3ScaledBear = null;
        private static Vector3 level3OriginalLocalScale = Vector3.one;

        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake. The static helpers need it to parent hidden prefab roots under the plugin
        /// object, and they return early while it is null.
        /// </summary>
        internal static MelbeZaPlugin Instance;

        /// <summary>
        /// Holds the instance id of the ZNetScene whose bear prefab got its food list. A different
        /// scene instance makes the coroutine configure foods again.
        /// </summary>
        private int configuredSceneId = int.MinValue;
        /// <summary>
        /// Both roots are inactive children of the plugin object. Clones placed under them stay
        /// inactive in the hierarchy, so they act as templates and do not run Awake or appear in
        /// the world.
        /// </summary>
        private GameObject offspringRoot;
        private GameObject customSaddlePrefabRoot;

        /// <summary>
        /// The static Log and Instance are assigned before patching and before the coroutine
        /// starts, because the patch bodies and helpers read both.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo("[lorralio-bear] 1.2.0 BEAR SADDLE LIVE loaded. Adds a dedicated Bear Saddle cloned from vanilla SaddleLox; riding/taming/breeding logic otherwise stays from 1.1.4.");
            StartCoroutine(WatchForCreatureDatabase());
        }

        /// <summary>
        /// This runs before ZNetScene.Awake, so the cub added to m_prefabs and the changes to the
        /// bear prefab are already in place when the scene processes its prefab list.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            [HarmonyPrefix]
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    // The cub is made first because ConfigureBearCoreBeforeSceneAwake sets it as
                    // the Procreation offspring, and a null cub makes that call return false
                    // without changing anything.
                    GameObject cub = RegisterCubBeforeSceneAwake(__instance);
                    ConfigureBearCoreBeforeSceneAwake(__instance, cub);
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogError("[lorralio-bear] Early bear setup failed: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the vanilla saddle RPC and copies the new saddle state onto the bear's
        /// logical saddle and its saddle mesh.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "RPC_SetSaddle")]
        private static class BearSaddleRpcPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Tameable __instance, object[] __args)
            {
                try
                {
                    if (!IsBearTameable(__instance))
                    {
                        return;
                    }

                    bool haveSaddle = false;
                    if (__args != null)
                    {
                        // Scans the arguments from the end and takes the last bool. If there are
                        // no bool arguments, haveSaddle stays false and the saddle is hidden.
                        for (int i = __args.Length - 1; i >= 0; i--)
                        {
                            if (__args[i] is bool)
                            {
                                haveSaddle = (bool)__args[i];
                                break;
                            }
                        }
                    }

                    Log.LogWarning("[lorralio-bear][DIAG] Bjorn RPC_SetSaddle fired, haveSaddle=" + haveSaddle);

                    SetBearSaddleVisual(__instance, haveSaddle);
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] RPC saddle visual sync failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The target is resolved by type name when the patch is applied. Saddles whose GameObject
        /// name lacks the logical-saddle prefix, such as the Lox's own, are left alone.
        /// </summary>
        [HarmonyPatch]
        private static class BearSadleAwakePatch
        {
            private static MethodBase TargetMethod()
            {
                Type sadleType = AccessTools.TypeByName("Sadle");
                if (sadleType == null)
                {
                    return null;
                }

                return AccessTools.Method(sadleType, "Awake");
            }

            private static void Prefix(object __instance)
            {
                try
                {
                    Component component = __instance as Component;
                    if (component == null || component.gameObject == null || !component.gameObject.name.StartsWith(SaddleObjectName, StringComparison.Ordinal))
                    {
                        return;
                    }

                    // Fills the saddle's character, network view, tameable and AI fields from the
                    // parent bear before Sadle.Awake reads them, because the clone was copied from
                    // the Lox saddle.
                    PrepareBearSaddleRuntimeRefs(component, null);
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] Sadle.Awake preparation failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Applies only to bears of level 3 or above. After the vanilla controls run, it replaces
        /// the mount's movement with a flat heading taken from the look direction.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
        private static class BearSadleControlsPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Sadle __instance, Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
            {
                try
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    Character mount = __instance.GetCharacter();
                    if (mount == null || mount.gameObject == null || mount.GetLevel() < 3)
                    {
                        return;
                    }

                    Tameable tameable = mount.GetComponent<Tameable>();
                    if (!IsBearTameable(tameable))
                    {
                        return;
                    }

                    // Example: lookDir (0.6, -0.8, 0) becomes (0.6, 0, 0) and then (1, 0, 0). When
                    // the look is almost straight up or down, with a squared length of 0.0001 or
                    // less, the mount's own forward is used instead.
                    Vector3 forward = lookDir;
                    forward.y = 0f;
                    if (forward.sqrMagnitude > 0.0001f)
                    {
                        forward.Normalize();
                    }
                    else
                    {
                        forward = mount.transform.forward;
                        forward.y = 0f;
                        if (forward.sqrMagnitude > 0.0001f)
                        {
                            forward.Normalize();
                        }
                    }

                    // Only forward or back input counts, and sideways input is dropped. For
                    // example, moveDir.z = -0.7 with a heading of (1, 0, 0) gives (-1, 0, 0),
                    // while |z| < 0.05 gives zero so the bear stops.
                    float vanillaForward = moveDir.z;
                    if (Mathf.Abs(vanillaForward) < 0.05f)
                    {
                        mountedBearDesiredDirection = Vector3.zero;
                    }
                    else
                    {
                        mountedBearDesiredDirection = forward * Mathf.Sign(vanillaForward);
                    }

                    // Records the mount, the run flag and a timestamp for
                    // RunLevel3MovementFallback, which acts only while this input is less than 0.2
                    // seconds old.
                    mountedBearControlId = mount.GetInstanceID();
                    mountedBearWantsRun = run || autoRun;
                    mountedBearControlTime = Time.time;

                    mount.SetMoveDir(mountedBearDesiredDirection);
                    mount.SetRun(mountedBearWantsRun);
                    mount.SetWalk(false);
                    // Speeds are raised to at least 1.5, 3 and 7 and never lowered here, so a bear
                    // that is already faster keeps its own values.
                    mount.m_walkSpeed = Mathf.Max(mount.m_walkSpeed, 1.5f);
                    mount.m_speed = Mathf.Max(mount.m_speed, 3f);
                    mount.m_runSpeed = Mathf.Max(mount.m_runSpeed, 7f);
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] 1.1.3 level3 control safeguard failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the rider's own attack inputs while the local player controls a bear saddle. Bear
        /// attacks are started instead by the Player.Update postfix below.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class BearMountedSuppressPlayerAttackPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, ref bool attack, ref bool secondaryAttack)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                if (GetControlledBearSaddle(__instance) != null)
                {
                    attack = false;
                    secondaryAttack = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class BearMountedAttackPatch
        {
            /// <summary>
            /// Makes the bear attack with one of its default items. The preferred index falls back
            /// to 0 when it is out of range or empty, so index 1 on a bear with a single item uses
            /// item 0. Nothing happens while the bear is already attacking.
            /// </summary>
            private static void TriggerBearAttack(Humanoid bear, int preferredIndex)
            {
                if (bear == null || bear.InAttack() || bear.m_defaultItems == null || bear.m_defaultItems.Length == 0)
                {
                    return;
                }

                int index = preferredIndex;
                if (index < 0 || index >= bear.m_defaultItems.Length || bear.m_defaultItems[index] == null)
                {
                    index = 0;
                }

                if (index >= bear.m_defaultItems.Length || bear.m_defaultItems[index] == null)
                {
                    return;
                }

                ItemDrop item = bear.m_defaultItems[index].GetComponent<ItemDrop>();
                if (item == null)
                {
                    return;
                }

                // The private m_rightItem field is set to the chosen item's data before
                // StartAttack, so the attack uses that item.
                FieldInfo rightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
                if (rightItemField == null)
                {
                    return;
                }

                rightItemField.SetValue(bear, item.m_itemData);
                bear.StartAttack(null, false);
            }

            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance == null || __instance != Player.m_localPlayer)
                    {
                        return;
                    }

                    Sadle saddle = GetControlledBearSaddle(__instance);
                    if (saddle == null)
                    {
                        return;
                    }

                    Humanoid bear = saddle.GetCharacter() as Humanoid;
                    if (bear == null)
                    {
                        return;
                    }

                    // A primary press uses item 0 and a secondary press uses item 1. The else-if
                    // means at most one attack starts per frame.
                    if (ZInput.GetButtonDown("Attack"))
                    {
                        TriggerBearAttack(bear, 0);
                    }
                    else if (ZInput.GetButtonDown("SecondaryAttack"))
                    {
                        TriggerBearAttack(bear, 1);
                    }
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] 1.1.3 mounted attack failed: " + ex.Message);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class BearRideHoverPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Tameable __instance, ref string __result)
            {
                try
                {
                    // The hint is added only for saddled bears, only when there is other hover
                    // text, and only when the text does not already contain the label, so repeated
                    // calls do not stack it.
                    if (!IsBearTameable(__instance) || !BearHasSaddle(__instance))
                    {
                        return;
                    }

                    if (!string.IsNullOrEmpty(__result) && __result.IndexOf("Nasednout", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        __result = "<color=yellow>[LeftAlt + E]</color> Nasednout\n" + __result;
                    }
                }
                catch
                {
                    // Keep hover patch silent.
                }
            }
        }

        /// <summary>
        /// Targets every Tameable method named Interact that returns bool and takes a parameter
        /// assignable to Humanoid, so all matching overloads are patched.
        /// </summary>
        [HarmonyPatch]
        private static class BearDirectRidePatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                MethodInfo[] methods = typeof(Tameable).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "Interact" || method.ReturnType != typeof(bool))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    bool hasHumanoid = false;
                    for (int j = 0; j < parameters.Length; j++)
                    {
                        if (typeof(Humanoid).IsAssignableFrom(parameters[j].ParameterType))
                        {
                            hasHumanoid = true;
                            break;
                        }
                    }

                    if (hasHumanoid)
                    {
                        yield return method;
                    }
                }
            }

            /// <summary>
            /// Calls the saddle's own Interact through reflection. The Humanoid parameter gets the
            /// rider and bool parameters get false. An overload with any other parameter type is
            /// skipped. The method returns true once an overload has run and returned a bool, with
            /// ridden holding that bool, and false when no overload fits.
            /// </summary>
            private static bool TryRide(Component saddle, Humanoid humanoid, out bool ridden)
            {
                ridden = false;
                if (saddle == null || humanoid == null)
                {
                    return false;
                }

                // The bear references are refilled just before Interact, so the saddle's checks
                // see the bear's current components.
                PrepareBearSaddleRuntimeRefs(saddle, saddle.GetComponentInParent<Tameable>() != null ? saddle.GetComponentInParent<Tameable>().gameObject : null);
                MethodInfo[] methods = saddle.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != "Interact" || method.ReturnType != typeof(bool))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] invokeArgs = new object[parameters.Length];
                    bool supported = true;
                    bool hasHumanoid = false;

                    for (int p = 0; p < parameters.Length; p++)
                    {
                        Type paramType = parameters[p].ParameterType;
                        if (typeof(Humanoid).IsAssignableFrom(paramType))
                        {
                            invokeArgs[p] = humanoid;
                            hasHumanoid = true;
                        }
                        else if (paramType == typeof(bool))
                        {
                            invokeArgs[p] = false;
                        }
                        else
                        {
                            supported = false;
                            break;
                        }
                    }

                    if (!supported || !hasHumanoid)
                    {
                        continue;
                    }

                    object raw = method.Invoke(saddle, invokeArgs);
                    if (raw is bool)
                    {
                        ridden = (bool)raw;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Attaches the player without going through Interact. It reads the saddle's private
            /// attach point, animation, offset and valid-user fields, then starts doodad control
            /// and calls AttachStart. Each step has its own try, so one failure does not stop the
            /// later steps. It returns true when the player reports attached or when doodad control
            /// started.
            /// </summary>
            private static bool TryForceRide(Component saddle, Humanoid humanoid, out bool attached, out bool controllerStarted, out bool validUser)
            {
                attached = false;
                controllerStarted = false;
                validUser = false;

                Player player = humanoid as Player;
                if (saddle == null || player == null)
                {
                    return false;
                }

                Tameable tameable = saddle.GetComponentInParent<Tameable>();
                GameObject bear = tameable != null ? tameable.gameObject : null;

                PrepareBearSaddleRuntimeRefs(saddle, bear);

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo attachPointField = saddle.GetType().GetField("m_attachPoint", flags);
                FieldInfo attachAnimationField = saddle.GetType().GetField("m_attachAnimation", flags);
                FieldInfo detachOffsetField = saddle.GetType().GetField("m_detachOffset", flags);
                FieldInfo haveValidUserField = saddle.GetType().GetField("m_haveValidUser", flags);

                Transform attachPoint = attachPointField != null ? attachPointField.GetValue(saddle) as Transform : null;
                string attachAnimation = attachAnimationField != null ? attachAnimationField.GetValue(saddle) as string : null;
                Vector3 detachOffset = Vector3.zero;
                if (detachOffsetField != null)
                {
                    object rawOffset = detachOffsetField.GetValue(saddle);
                    if (rawOffset is Vector3)
                    {
                        detachOffset = (Vector3)rawOffset;
                    }
                }

                // An attach point is required. Without one, nothing is started and every out value
                // stays false.
                if (attachPoint == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(attachAnimation))
                {
                    // An empty animation name is replaced with the Lox attach animation.
                    attachAnimation = "attach_lox";
                }

                try
                {
                    IDoodadController doodadController = saddle as IDoodadController;
                    if (doodadController != null)
                    {
                        // Both this lookup and the AttachStart lookup below require an exact
                        // signature. When the signature does not match, the lookup returns null
                        // and that step is skipped silently.
                        MethodInfo startDoodadControl = typeof(Player).GetMethod("StartDoodadControl", flags, null, new Type[] { typeof(IDoodadController) }, null);
                        if (startDoodadControl != null)
                        {
                            startDoodadControl.Invoke(player, new object[] { doodadController });
                            controllerStarted = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] Force mount StartDoodadControl failed: " + ex.Message);
                    }
                }

                try
                {
                    MethodInfo attachStart = typeof(Character).GetMethod(
                        "AttachStart",
                        flags,
                        null,
                        new Type[] { typeof(Transform), typeof(GameObject), typeof(bool), typeof(bool), typeof(bool), typeof(string), typeof(Vector3), typeof(Transform) },
                        null);
                    if (attachStart != null)
                    {
                        attachStart.Invoke(player, new object[] { attachPoint, bear, false, false, false, attachAnimation, detachOffset, null });
                    }
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] Force mount AttachStart failed: " + ex.Message);
                    }
                }

                try
                {
                    MethodInfo isAttachedMethod = typeof(Character).GetMethod("IsAttached", flags, null, Type.EmptyTypes, null);
                    if (isAttachedMethod != null)
                    {
                        object rawAttached = isAttachedMethod.Invoke(player, null);
                        if (rawAttached is bool)
                        {
                            attached = (bool)rawAttached;
                        }
                    }
                }
                catch
                {
                    // Keep mount helper silent.
                }

                try
                {
                    if (haveValidUserField != null)
                    {
                        object rawValid = haveValidUserField.GetValue(saddle);
                        if (rawValid is bool)
                        {
                            validUser = (bool)rawValid;
                        }

                        // The valid-user flag is forced to true only after doodad control has
                        // started, so the saddle accepts a player it did not pick itself.
                        if (controllerStarted && !validUser)
                        {
                            haveValidUserField.SetValue(saddle, true);
                            validUser = true;
                        }
                    }
                }
                catch
                {
                    // Keep mount helper silent.
                }

                return attached || controllerStarted;
            }

            /// <summary>
            /// Returning true lets the vanilla Interact run, which is the case for bears without a
            /// saddle, when Alt is not held, for a secondary use, and when the saddle is missing.
            /// Any Alt+E on a saddled bear that reaches the ride attempt returns false, so vanilla
            /// Interact is skipped whether or not the ride worked.
            /// </summary>
            private static bool Prefix(Tameable __instance, object[] __args, ref bool __result)
            {
                try
                {
                    if (!IsBearTameable(__instance) || !BearHasSaddle(__instance))
                    {
                        return true;
                    }

                    bool altRide = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                    if (!altRide)
                    {
                        return true;
                    }

                    Humanoid humanoid = null;
                    bool secondaryUse = false;
                    if (__args != null)
                    {
                        bool foundSecondaryUse = false;
                        // Takes the last Humanoid among the arguments and only the first bool. A
                        // true first bool, read as secondaryUse, hands control back to vanilla.
                        for (int i = 0; i < __args.Length; i++)
                        {
                            if (__args[i] is Humanoid)
                            {
                                humanoid = (Humanoid)__args[i];
                            }
                            else if (__args[i] is bool && !foundSecondaryUse)
                            {
                                secondaryUse = (bool)__args[i];
                                foundSecondaryUse = true;
                            }
                        }
                    }

                    if (humanoid == null || secondaryUse)
                    {
                        return true;
                    }

                    Component saddle = GetBearSaddleComponent(__instance);
                    if (saddle == null)
                    {
                        if (Log != null)
                        {
                            Log.LogWarning("[lorralio-bear] LeftAlt+E mount attempt: bear saddle component is null.");
                        }

                        return true;
                    }

                    bool ridden;
                    bool invoked = TryRide(saddle, humanoid, out ridden);

                    if (Log != null)
                    {
                        Log.LogInfo("[lorralio-bear] LeftAlt+E mount attempt. Saddle.Interact called=" + invoked + ", result=" + ridden);

                        // The failure diagnostics are built only when logging is available and the
                        // ride failed. Each reflective read has its own try, so a missing member
                        // leaves that value at its default in the log line.
                        if (!ridden)
                        {
                            try
                            {
                                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                                FieldInfo characterField = saddle.GetType().GetField("m_character", flags);
                                FieldInfo nviewField = saddle.GetType().GetField("m_nview", flags);
                                FieldInfo tameableField = saddle.GetType().GetField("m_tambable", flags);
                                FieldInfo monsterAIField = saddle.GetType().GetField("m_monsterAI", flags);
                                FieldInfo attachPointField = saddle.GetType().GetField("m_attachPoint", flags);

                                Character bearCharacter = characterField != null ? characterField.GetValue(saddle) as Character : null;
                                ZNetView bearNview = nviewField != null ? nviewField.GetValue(saddle) as ZNetView : null;
                                Tameable bearTameable = tameableField != null ? tameableField.GetValue(saddle) as Tameable : null;
                                MonsterAI bearMonsterAI = monsterAIField != null ? monsterAIField.GetValue(saddle) as MonsterAI : null;
                                Transform attachPoint = attachPointField != null ? attachPointField.GetValue(saddle) as Transform : null;
                                object currentUser = null;
                                bool haveValidUser = false;
                                bool haveRider = false;
                                bool nviewOwner = false;
                                bool tamed = false;

                                try
                                {
                                    MethodInfo getUser = saddle.GetType().GetMethod("GetUser", flags, null, Type.EmptyTypes, null);
                                    if (getUser != null)
                                    {
                                        currentUser = getUser.Invoke(saddle, null);
                                    }
                                }
                                catch
                                {
                                    // Keep diagnostic silent.
                                }

                                try
                                {
                                    FieldInfo haveValidUserField = saddle.GetType().GetField("m_haveValidUser", flags);
                                    if (haveValidUserField != null)
                                    {
                                        object rawHaveUser = haveValidUserField.GetValue(saddle);
                                        if (rawHaveUser is bool)
                                        {
                                            haveValidUser = (bool)rawHaveUser;
                                        }
                                    }
                                }
                                catch
                                {
                                    // Keep diagnostic silent.
                                }

                                try
                                {
                                    MethodInfo haveRiderMethod = bearTameable != null ? bearTameable.GetType().GetMethod("HaveRider", flags, null, Type.EmptyTypes, null) : null;
                                    if (haveRiderMethod != null)
                                    {
                                        object rawRider = haveRiderMethod.Invoke(bearTameable, null);
                                        if (rawRider is bool)
                                        {
                                            haveRider = (bool)rawRider;
                                        }
                                    }
                                }
                                catch
                                {
                                    // Keep diagnostic silent.
                                }

                                try
                                {
                                    nviewOwner = bearNview != null && bearNview.IsOwner();
                                }
                                catch
                                {
                                    // Keep diagnostic silent.
                                }

                                try
                                {
                                    tamed = bearCharacter != null && bearCharacter.IsTamed();
                                }
                                catch
                                {
                                    // Keep diagnostic silent.
                                }

                                // The distance runs from the rider to the logical saddle's
                                // transform, not to the mount point.
                                float userDistance = humanoid != null ? Vector3.Distance(humanoid.transform.position, saddle.transform.position) : -1f;

                                Log.LogInfo(
                                    "[lorralio-bear] Mount fail state: " +
                                    "character=" + (bearCharacter != null) +
                                    ", tamed=" + tamed +
                                    ", nview=" + (bearNview != null) +
                                    ", nviewValid=" + (bearNview != null && bearNview.IsValid()) +
                                    ", nviewOwner=" + nviewOwner +
                                    ", tameable=" + (bearTameable != null) +
                                    ", haveRider=" + haveRider +
                                    ", monsterAI=" + (bearMonsterAI != null) +
                                    ", attachPoint=" + (attachPoint != null) +
                                    ", haveValidUser=" + haveValidUser +
                                    ", getUser=" + (currentUser != null ? currentUser.ToString() : "<null>") +
                                    ", saddleActiveSelf=" + saddle.gameObject.activeSelf +
                                    ", saddleActiveHierarchy=" + saddle.gameObject.activeInHierarchy +
                                    ", userDistance=" + userDistance.ToString("0.00") +
                                    ", colliders=" + saddle.GetComponents<Collider>().Length);
                            }
                            catch (Exception diagEx)
                            {
                                Log.LogWarning("[lorralio-bear] Mount fail diagnostic failed: " + diagEx.Message);
                            }
                        }
                    }

                    // A successful ride ends the interaction with true. Every other path below
                    // also skips vanilla and reports false.
                    if (ridden)
                    {
                        __result = true;
                        return false;
                    }

                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] Native Sadle.Interact still returned false. Check userDistance in Mount fail state.");
                    }

                    __result = false;
                    return false;
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] LeftAlt+E ride patch failed: " + ex);
                    }

                    __result = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Polls once a second for as long as the plugin lives. It acts only when the scene and
        /// ObjectDB exist and Bjorn, Lox and Honey can be looked up, so it waits for the world
        /// databases to be filled.
        /// </summary>
        private IEnumerator WatchForCreatureDatabase()
        {
            while (true)
            {
                try
                {
                    ZNetScene scene = ZNetScene.instance;
                    ObjectDB db = ObjectDB.instance;

                    if (scene != null && db != null && scene.GetPrefab(BearPrefabName) != null && scene.GetPrefab(LoxPrefabName) != null && db.GetItemPrefab("Honey") != null)
                    {
                        int sceneId = scene.GetInstanceID();
                        // Food setup on the prefab runs once per scene instance, and only once the
                        // cub prefab exists. A missing cub leaves configuredSceneId unchanged, so
                        // the next tick tries again.
                        if (sceneId != configuredSceneId)
                        {
                            GameObject bear = scene.GetPrefab(BearPrefabName);
                            GameObject cub = scene.GetPrefab(CubPrefabName);
                            if (bear != null && cub != null)
                            {
                                ConfigureFoodsOnPrefab(bear, db);
                                configuredSceneId = sceneId;
                                Log.LogInfo("[lorralio-bear] Food setup completed.");
                            }
                        }

                        // The steps in this block run every second after food setup: fill empty
                        // food lists, ensure the saddle item and recipe, point bears at that item,
                        // and refresh saddle meshes when there is a local player.
                        if (configuredSceneId == sceneId)
                        {
                            UpdateLoadedBearFoods(db);
                            GameObject bearSaddle = EnsureDedicatedBearSaddle(db, scene);
                            if (bearSaddle != null)
                            {
                                ItemDrop bearSaddleItem = bearSaddle.GetComponent<ItemDrop>();
                                if (bearSaddleItem != null)
                                {
                                    ApplyDedicatedBearSaddleToBears(scene, bearSaddleItem);
                                }
                            }

                            if (Player.m_localPlayer != null)
                            {
                                RefreshLoadedBearSaddles(db);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("[lorralio-bear] Setup watcher error: " + ex);
                }

                // The wait sits outside the try because C# does not allow yield return inside a
                // try block that has a catch clause.
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Uses a case-insensitive prefix match on the GameObject name. The cub's name does not
        /// match, and the cub also has its Tameable removed.
        /// </summary>
        private static bool IsBearTameable(Tameable tameable)
        {
            if (tameable == null || tameable.gameObject == null)
            {
                return false;
            }

            string prefabName = tameable.gameObject.name ?? string.Empty;
            return prefabName.StartsWith(BearPrefabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the private m_saddle field and returns null when the field is missing or does not
        /// hold a Component.
        /// </summary>
        private static Component GetBearSaddleComponent(Tameable tameable)
        {
            if (tameable == null)
            {
                return null;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo saddleField = typeof(Tameable).GetField("m_saddle", flags);
            if (saddleField == null)
            {
                return null;
            }

            return saddleField.GetValue(tameable) as Component;
        }

        /// <summary>
        /// Returns true only when a parameterless bool method with this name exists and ran, with
        /// value holding its result. A missing method or a thrown exception gives false with value
        /// false.
        /// </summary>
        private static bool TryInvokeBoolNoArgs(object instance, string methodName, out bool value)
        {
            value = false;
            if (instance == null)
            {
                return false;
            }

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo method = instance.GetType().GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(bool))
                {
                    return false;
                }

                object raw = method.Invoke(instance, null);
                if (raw is bool)
                {
                    value = (bool)raw;
                    return true;
                }
            }
            catch
            {
                // Keep saddle visuals robust across Valheim API drift.
            }

            return false;
        }

        /// <summary>
        /// Finds the ZNetView by type name on the bear or its children, then reads its ZDO through
        /// reflection. Four key spellings are tried, each with both GetBool overloads, and the
        /// first true stops the search. When the ZDO was read but no key is true, the method
        /// returns true with haveSaddle false, so a key stored as false and a missing key look the
        /// same.
        /// </summary>
        private static bool ReadHaveSaddleFromZdo(Tameable tameable, out bool haveSaddle)
        {
            haveSaddle = false;
            if (tameable == null || tameable.gameObject == null)
            {
                return false;
            }

            try
            {
                Component nviewComponent = FindComponentByTypeName(tameable.gameObject, "ZNetView");
                if (nviewComponent == null)
                {
                    return false;
                }

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo getZdoMethod = nviewComponent.GetType().GetMethod("GetZDO", flags, null, Type.EmptyTypes, null);
                if (getZdoMethod == null)
                {
                    return false;
                }

                object zdo = getZdoMethod.Invoke(nviewComponent, null);
                if (zdo == null)
                {
                    return false;
                }

                MethodInfo getBoolOverride = zdo.GetType().GetMethod("GetBool", flags, null, new Type[] { typeof(string), typeof(bool) }, null);
                MethodInfo getBoolNoDefault = zdo.GetType().GetMethod("GetBool", flags, null, new Type[] { typeof(string) }, null);
                string[] possibleKeys = new string[] { "HaveSaddle", "haveSaddle", "Saddle", "saddle" };

                for (int i = 0; i < possibleKeys.Length; i++)
                {
                    if (getBoolOverride != null)
                    {
                        object raw = getBoolOverride.Invoke(zdo, new object[] { possibleKeys[i], false });
                        if (raw is bool && (bool)raw)
                        {
                            haveSaddle = true;
                            return true;
                        }
                    }

                    if (getBoolNoDefault != null)
                    {
                        object raw = getBoolNoDefault.Invoke(zdo, new object[] { possibleKeys[i] });
                        if (raw is bool && (bool)raw)
                        {
                            haveSaddle = true;
                            return true;
                        }
                    }
                }

                return true;
            }
            catch
            {
                // Keep saddle visuals robust across Valheim API drift.
            }

            return false;
        }

        /// <summary>
        /// The first true from any of the three method names wins. The ZDO is read only when none
        /// of them returned true. Anything that cannot be read counts as no saddle.
        /// </summary>
        private static bool BearHasSaddle(Tameable tameable)
        {
            bool raw;
            string[] methodNames = new string[] { "HaveSaddle", "HasSaddle", "IsSaddled" };

            for (int i = 0; i < methodNames.Length; i++)
            {
                if (TryInvokeBoolNoArgs(tameable, methodNames[i], out raw))
                {
                    if (raw)
                    {
                        return true;
                    }
                }
            }

            if (ReadHaveSaddleFromZdo(tameable, out raw))
            {
                if (raw)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Activates the root and every descendant, including inactive ones, then enables all
        /// renderers and colliders under it.
        /// </summary>
        private static void ForceActiveHierarchy(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            root.SetActive(true);

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null)
                {
                    transforms[i].gameObject.SetActive(true);
                }
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = true;
                }
            }

            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the cached mesh or finds an existing child named SaddleVisualName under the
        /// visual root and caches it. It never creates one, so it returns null until
        /// EnsureBearSaddleVisual has made a mesh for this bear.
        /// </summary>
        private static GameObject GetBearSaddleVisualObject(Tameable tameable)
        {
            if (tameable == null || tameable.gameObject == null)
            {
                return null;
            }

            int bearId = tameable.gameObject.GetInstanceID();
            GameObject cached;
            if (saddleVisualCache.TryGetValue(bearId, out cached))
            {
                if (cached != null)
                {
                    return cached;
                }

                saddleVisualCache.Remove(bearId);
            }

            Transform visual = FindVisualRoot(tameable.gameObject);
            if (visual == null)
            {
                return null;
            }

            Transform existing = FindChildRecursive(visual, SaddleVisualName);
            if (existing != null)
            {
                saddleVisualCache[bearId] = existing.gameObject;
                return existing.gameObject;
            }

            return null;
        }

        /// <summary>
        /// Keeps the logical saddle and the mesh in step. The logical saddle's GameObject is turned
        /// on or off with haveSaddle, and the mesh's own renderers are switched as well as its
        /// active flag.
        /// </summary>
        private static void SetBearSaddleVisual(Tameable tameable, bool haveSaddle)
        {
            Component logicalSaddle = GetBearSaddleComponent(tameable);
            GameObject visual = GetBearSaddleVisualObject(tameable);

            if (logicalSaddle != null && logicalSaddle.gameObject != null)
            {
                try
                {
                    // References are filled before activation, so the saddle has the bear's
                    // components whichever path first activates it.
                    PrepareBearSaddleRuntimeRefs(logicalSaddle, tameable != null ? tameable.gameObject : null);
                    logicalSaddle.gameObject.SetActive(haveSaddle);
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("[lorralio-bear] Could not toggle logical bear saddle: " + ex.Message);
                    }
                }
            }

            if (visual != null)
            {
                visual.SetActive(haveSaddle);
                Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].enabled = haveSaddle;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a field by name through reflection when it exists. A null value is always
        /// written. Any other value is written only when it is an instance of the field type, so a
        /// boxed 1 fits an int field but a string does not. Failures are ignored.
        /// </summary>
        private static void SetFieldIfPresent(object instance, string fieldName, object value)
        {
            if (instance == null)
            {
                return;
            }

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo field = instance.GetType().GetField(fieldName, flags);
                if (field != null)
                {
                    if (value == null || field.FieldType.IsInstanceOfType(value))
                    {
                        field.SetValue(instance, value);
                    }
                }
            }
            catch
            {
                // Runtime setup is opportunistic.
            }
        }

        /// <summary>
        /// When no bear is passed, the nearest parent Tameable's GameObject is used. Without a
        /// bear, nothing is changed. The four fields are set even when GetComponent finds nothing.
        /// </summary>
        private static void PrepareBearSaddleRuntimeRefs(Component saddle, GameObject bear)
        {
            if (saddle == null)
            {
                return;
            }

            if (bear == null)
            {
                Tameable tameable = saddle.GetComponentInParent<Tameable>();
                if (tameable != null)
                {
                    bear = tameable.gameObject;
                }
            }

            if (bear == null)
            {
                return;
            }

            SetFieldIfPresent(saddle, "m_character", bear.GetComponent<Character>());
            SetFieldIfPresent(saddle, "m_nview", bear.GetComponent<ZNetView>());
            SetFieldIfPresent(saddle, "m_tambable", bear.GetComponent<Tameable>());
            SetFieldIfPresent(saddle, "m_monsterAI", bear.GetComponent<MonsterAI>());
        }

        /// <summary>
        /// Divides per axis and keeps the numerator where the divisor is near zero. For example,
        /// (2, 3, 4) divided by (2, 0, 0.5) gives (1, 3, 8).
        /// </summary>
        private static Vector3 DivideVector(Vector3 a, Vector3 b)
        {
            return new Vector3(
                Mathf.Abs(b.x) > 0.0001f ? (a.x / b.x) : a.x,
                Mathf.Abs(b.y) > 0.0001f ? (a.y / b.y) : a.y,
                Mathf.Abs(b.z) > 0.0001f ? (a.z / b.z) : a.z);
        }

        /// <summary>
        /// Clones the "attach" child of SaddleLox under the bear's visual root to serve as the
        /// visible saddle. An existing mesh is only re-posed. The pose uses the first bone found
        /// among Spine_02, Chest and Spine_01, or the visual root, offset 0.05 down, 0.15 back and
        /// 0.02 right along the bear's axes.
        /// </summary>
        private static GameObject EnsureBearSaddleVisual(Tameable tameable, ObjectDB db)
        {
            if (tameable == null || tameable.gameObject == null || db == null)
            {
                return null;
            }

            int bearId = tameable.gameObject.GetInstanceID();
            GameObject cached;
            // Only removes a stale entry here. A live cached mesh is found again by name below and
            // re-posed rather than returned as is.
            if (saddleVisualCache.TryGetValue(bearId, out cached) && cached == null)
            {
                saddleVisualCache.Remove(bearId);
            }

            Transform visual = FindVisualRoot(tameable.gameObject);
            if (visual == null)
            {
                return null;
            }

            GameObject saddlePrefab = db.GetItemPrefab("SaddleLox");
            if (saddlePrefab == null)
            {
                return null;
            }

            Transform prefabAttach = FindChildRecursive(saddlePrefab.transform, "attach");
            if (prefabAttach == null)
            {
                if (Log != null)
                {
                    Log.LogError("[lorralio-bear] SaddleLox/attach was not found.");
                }

                return null;
            }

            Transform anchor = FindChildRecursive(tameable.gameObject.transform, "Spine_02");
            if (anchor == null)
            {
                anchor = FindChildRecursive(tameable.gameObject.transform, "Chest");
            }
            if (anchor == null)
            {
                anchor = FindChildRecursive(tameable.gameObject.transform, "Spine_01");
            }
            if (anchor == null)
            {
                anchor = visual;
            }

            Transform bearTransform = tameable.gameObject.transform;
            Transform existing = FindChildRecursive(visual, SaddleVisualName);
            if (existing != null)
            {
                existing.localScale = prefabAttach.localScale;
                existing.position = anchor.position + (bearTransform.up * -0.05f) + (bearTransform.forward * -0.15f) + (bearTransform.right * 0.02f);
                // The rotation stacks the bear rotation, the attach child's local rotation and
                // three fixed turns, and the new clone below uses the same expression. Change both
                // places together.
                existing.rotation = bearTransform.rotation * prefabAttach.localRotation * Quaternion.Euler(270f, 0f, 90f) * Quaternion.AngleAxis(-90f, Vector3.forward) * Quaternion.AngleAxis(90f, Vector3.right);
                saddleVisualCache[bearId] = existing.gameObject;
                return existing.gameObject;
            }

            // Position and rotation are set in world space after parenting, so the mesh then
            // follows the visual root as the bear moves.
            GameObject visualClone = UnityEngine.Object.Instantiate(prefabAttach.gameObject, visual);
            visualClone.name = SaddleVisualName;

            // Rigidbodies and colliders are removed so the mesh is purely visual and takes no part
            // in physics.
            Rigidbody[] rigidbodies = visualClone.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                if (rigidbodies[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(rigidbodies[i]);
                }
            }

            Collider[] colliders = visualClone.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(colliders[i]);
                }
            }

            Vector3 attachVisualScale = prefabAttach.localScale;

            visualClone.transform.localScale = attachVisualScale;

            visualClone.transform.position = anchor.position + (bearTransform.up * -0.05f) + (bearTransform.forward * -0.15f) + (bearTransform.right * 0.02f);
            visualClone.transform.rotation = bearTransform.rotation * prefabAttach.localRotation * Quaternion.Euler(270f, 0f, 90f) * Quaternion.AngleAxis(-90f, Vector3.forward) * Quaternion.AngleAxis(90f, Vector3.right);

            Renderer[] renderers = visualClone.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = true;
                    renderers[i].gameObject.SetActive(true);
                }
            }

            // The new mesh starts hidden. SetBearSaddleVisual shows it when the bear is saddled.
            visualClone.SetActive(false);
            saddleVisualCache[bearId] = visualClone;

            if (Log != null)
            {
                Log.LogInfo("[lorralio-bear] Created ONE visual SaddleLox/attach clone for Bjorn id=" + bearId + ", renderers=" + renderers.Length + ", attachScale=" + attachVisualScale);
            }

            return visualClone;
        }

        /// <summary>
        /// Called once a second. Meshes are created only for saddled bears, while every bear's
        /// logical saddle and any existing mesh are set to match its saddle state.
        /// </summary>
        private static void RefreshLoadedBearSaddles(ObjectDB db)
        {
            Tameable[] tameables = UnityEngine.Object.FindObjectsOfType<Tameable>();
            for (int i = 0; i < tameables.Length; i++)
            {
                Tameable tameable = tameables[i];
                if (!IsBearTameable(tameable))
                {
                    continue;
                }

                bool haveSaddle = BearHasSaddle(tameable);
                if (haveSaddle)
                {
                    EnsureBearSaddleVisual(tameable, db);
                }

                SetBearSaddleVisual(tameable, haveSaddle);
            }
        }

        /// <summary>
        /// Returns the player's current doodad controller only if it is a Sadle on a bear. Any
        /// other controller, no controller, or an exception gives null.
        /// </summary>
        private static Sadle GetControlledBearSaddle(Player player)
        {
            if (player == null)
            {
                return null;
            }

            try
            {
                IDoodadController controller = player.GetDoodadController();
                Sadle saddle = controller as Sadle;
                if (saddle == null)
                {
                    return null;
                }

                Character character = saddle.GetCharacter();
                if (character == null || character.gameObject == null)
                {
                    return null;
                }

                Tameable tameable = character.GetComponent<Tameable>();
                return IsBearTameable(tameable) ? saddle : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The finally block clears the tracked mount even when the restore throws or the bear was
        /// destroyed, so a later mount starts fresh.
        /// </summary>
        private static void RestoreLevel3MountedScale()
        {
            try
            {
                if (level3ScaledBear != null && level3ScaledBear.gameObject != null)
                {
                    level3ScaledBear.transform.localScale = level3OriginalLocalScale;
                    if (Log != null)
                    {
                        Log.LogInfo("[lorralio-bear] 1.1.4 FINAL: restored 2-star bear scale after dismount to " + level3ScaledBear.transform.lossyScale.ToString("F2"));
                    }
                }
            }
            catch
            {
                // Scale restore is opportunistic.
            }
            finally
            {
                level3ScaledBear = null;
                level3OriginalLocalScale = Vector3.one;
            }
        }

        /// <summary>
        /// Rescales a level-3 or higher mount once, when it first becomes tracked. Example: a world
        /// scale of 1.6 gives a factor of 1.25 / 1.6 = 0.78125, so the mount ends at world scale
        /// 1.25. The 1.251 threshold leaves a bear already at the cap unchanged. Switching to
        /// another mount restores the previous one first.
        /// </summary>
        private static void ApplyLevel3MountedScale(Character mount)
        {
            try
            {
                if (mount == null || mount.GetLevel() < 3)
                {
                    RestoreLevel3MountedScale();
                    return;
                }

                if (level3ScaledBear != null && level3ScaledBear != mount)
                {
                    RestoreLevel3MountedScale();
                }

                if (level3ScaledBear == null)
                {
                    level3ScaledBear = mount;
                    level3OriginalLocalScale = mount.transform.localScale;
                    float worldScale = mount.transform.lossyScale.x;
                    if (worldScale > 1.251f)
                    {
                        float factor = Level3MountedScaleCap / worldScale;
                        mount.transform.localScale = mount.transform.localScale * factor;
                    }

                    if (Log != null)
                    {
                        Log.LogInfo("[lorralio-bear] 1.1.4 FINAL: mounted level-3 bear scale " + level3OriginalLocalScale.ToString("F2") + " -> world " + mount.transform.lossyScale.ToString("F2"));
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[lorralio-bear] 1.1.3 scale test failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Pushes a level-3 mount directly through its Rigidbody when the controls patch wants
        /// movement but the body is nearly still. It acts only for the mount recorded by that
        /// patch, only within 0.2 seconds of its last input, and only while the wanted direction is
        /// non-zero.
        /// </summary>
        private static void RunLevel3MovementFallback(Character mount)
        {
            try
            {
                if (mount == null || mount.GetInstanceID() != mountedBearControlId || mount.GetLevel() < 3)
                {
                    return;
                }

                if (Time.time - mountedBearControlTime > 0.2f || mountedBearDesiredDirection.sqrMagnitude < 0.01f)
                {
                    return;
                }

                Tameable tameable = mount.GetComponent<Tameable>();
                Rigidbody body = null;
                // Uses the private m_body field first and falls back to a Rigidbody on the same
                // GameObject.
                FieldInfo bodyField = AccessTools.Field(typeof(Character), "m_body");
                if (bodyField != null)
                {
                    body = bodyField.GetValue(mount) as Rigidbody;
                }

                if (body == null)
                {
                    body = mount.GetComponent<Rigidbody>();
                }

                if (!IsBearTameable(tameable) || body == null)
                {
                    return;
                }

                int mountId = mount.GetInstanceID();
                if (!mountedBearDiagnosticsLogged.Contains(mountId))
                {
                    mountedBearDiagnosticsLogged.Add(mountId);
                    if (Log != null)
                    {
                        Log.LogInfo(
                            "[lorralio-bear] 1.1.3 LEVEL3 DIAG: level=" + mount.GetLevel() +
                            ", walk=" + mount.m_walkSpeed.ToString("0.00") +
                            ", speed=" + mount.m_speed.ToString("0.00") +
                            ", run=" + mount.m_runSpeed.ToString("0.00") +
                            ", bodyKinematic=" + body.isKinematic +
                            ", constraints=" + body.constraints +
                            ", rootScale=" + mount.transform.lossyScale.ToString("F2"));
                    }
                }

                Vector3 velocity = body.linearVelocity;
                Vector3 horizontalVelocity = new Vector3(velocity.x, 0f, velocity.z);
                // Does nothing once the horizontal speed exceeds 0.3, whose square is 0.09, so
                // normal locomotion is not overridden.
                if (horizontalVelocity.sqrMagnitude > 0.09f)
                {
                    return;
                }

                // Example: running with m_runSpeed 5 gives speed 7, and a direction of (0, 0, -1)
                // sets x = 0 and z = -7. The vertical velocity is left unchanged.
                float speed = mountedBearWantsRun ? Mathf.Max(mount.m_runSpeed, 7f) : Mathf.Max(mount.m_speed, 3f);
                Vector3 targetVelocity = mountedBearDesiredDirection.normalized * speed;
                velocity.x = targetVelocity.x;
                velocity.z = targetVelocity.z;
                body.linearVelocity = velocity;
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[lorralio-bear] 1.1.3 level3 Rigidbody fallback failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs every physics step. With no local player, or with no bear saddle under control, the
        /// tracked mount's scale is restored, which is how dismounting undoes the shrink.
        /// </summary>
        private void FixedUpdate()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    RestoreLevel3MountedScale();
                    return;
                }

                Sadle saddle = GetControlledBearSaddle(player);
                if (saddle == null)
                {
                    RestoreLevel3MountedScale();
                    return;
                }

                Character mount = saddle.GetCharacter();
                ApplyLevel3MountedScale(mount);
                RunLevel3MovementFallback(mount);
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[lorralio-bear] 1.1.3 plugin FixedUpdate fallback failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces the prefab's whole consume list with the bear foods and sets the range, the
        /// search interval and the search range.
        /// </summary>
        private static void ConfigureFoodsOnPrefab(GameObject bear, ObjectDB db)
        {
            if (bear == null || db == null)
            {
                return;
            }

            MonsterAI monsterAI = bear.GetComponent<MonsterAI>();
            if (monsterAI == null)
            {
                return;
            }

            monsterAI.m_consumeItems = BuildFoodList(db);
            monsterAI.m_consumeRange = 1.8f;
            monsterAI.m_consumeSearchInterval = 10f;
            monsterAI.m_consumeSearchRange = 15f;
        }

        /// <summary>
        /// Only bear AIs with a null or empty consume list get the foods, so instances that already
        /// have a list are left alone.
        /// </summary>
        private static void UpdateLoadedBearFoods(ObjectDB db)
        {
            MonsterAI[] monsters = UnityEngine.Object.FindObjectsOfType<MonsterAI>();
            for (int i = 0; i < monsters.Length; i++)
            {
                MonsterAI monsterAI = monsters[i];
                if (monsterAI == null || monsterAI.gameObject == null)
                {
                    continue;
                }

                string prefabName = monsterAI.gameObject.name ?? string.Empty;
                if (!prefabName.StartsWith(BearPrefabName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (monsterAI.m_consumeItems == null || monsterAI.m_consumeItems.Count == 0)
                {
                    monsterAI.m_consumeItems = BuildFoodList(db);
                    monsterAI.m_consumeRange = 1.8f;
                    monsterAI.m_consumeSearchInterval = 10f;
                    monsterAI.m_consumeSearchRange = 15f;
                }
            }
        }

        /// <summary>
        /// Missing prefabs are skipped and duplicate ItemDrops are added once, so the list can be
        /// shorter than FoodPrefabNames.
        /// </summary>
        private static List<ItemDrop> BuildFoodList(ObjectDB db)
        {
            List<ItemDrop> foods = new List<ItemDrop>();
            for (int i = 0; i < FoodPrefabNames.Length; i++)
            {
                GameObject prefab = db.GetItemPrefab(FoodPrefabNames[i]);
                if (prefab == null)
                {
                    continue;
                }

                ItemDrop item = prefab.GetComponent<ItemDrop>();
                if (item != null && !foods.Contains(item))
                {
                    foods.Add(item);
                }
            }

            return foods;
        }

        /// <summary>
        /// Creates the dedicated saddle item once by cloning SaddleLox under the hidden prefab
        /// root, renames it, sets its display text, and registers it in ObjectDB and ZNetScene. On
        /// later calls it re-registers the existing prefab in the scene and makes sure the recipe
        /// exists. It returns the prefab, or null if setup failed.
        /// </summary>
        private static GameObject EnsureDedicatedBearSaddle(ObjectDB db, ZNetScene scene)
        {
            if (db == null || scene == null || Instance == null)
            {
                return null;
            }

            try
            {
                GameObject bearSaddlePrefab = db.GetItemPrefab(BearSaddleItemPrefabName);
                if (bearSaddlePrefab == null)
                {
                    GameObject vanillaSaddle = db.GetItemPrefab("SaddleLox");
                    if (vanillaSaddle == null)
                    {
                        return null;
                    }

                    if (Instance.customSaddlePrefabRoot == null)
                    {
                        Instance.customSaddlePrefabRoot = new GameObject("lorralio_bear_saddle_prefab_root");
                        Instance.customSaddlePrefabRoot.transform.SetParent(Instance.transform, false);
                        Instance.customSaddlePrefabRoot.SetActive(false);
                    }

                    GameObject cloned = UnityEngine.Object.Instantiate(vanillaSaddle, Instance.customSaddlePrefabRoot.transform);
                    cloned.name = BearSaddleItemPrefabName;
                    bearSaddlePrefab = cloned;

                    ItemDrop itemDrop = cloned.GetComponent<ItemDrop>();
                    if (itemDrop == null)
                    {
                        // A clone without an ItemDrop is destroyed, and null is returned so that
                        // nothing downstream uses it.
                        UnityEngine.Object.DestroyImmediate(cloned);
                        Log.LogError("[lorralio-bear] Could not clone SaddleLox ItemDrop for Bear Saddle.");
                        return null;
                    }

                    itemDrop.m_itemData.m_shared.m_name = BearSaddleItemDisplayName;
                    itemDrop.m_itemData.m_shared.m_description = BearSaddleItemDescription;

                    RegisterItemInObjectDB(db, cloned);
                    RegisterPrefabInZNetScene(scene, cloned);

                    Log.LogInfo("[lorralio-bear] 1.2.0 created dedicated Bear Saddle item from vanilla SaddleLox.");
                }
                else
                {
                    // Registering again is harmless, because the list add is guarded and the named
                    // entry is simply overwritten.
                    RegisterPrefabInZNetScene(scene, bearSaddlePrefab);
                }

                bool recipeReady = EnsureBearSaddleRecipe(db, scene, bearSaddlePrefab);

                int dbId = db.GetInstanceID();
                // Known recipes are refreshed once per ObjectDB instance, so a new world or
                // database gets the saddle recipe listed without a refresh every second. The
                // ObjectDB counts as done only once the recipe is there and a local player took it.
                if (customSaddleConfiguredDbId != dbId && recipeReady && RefreshKnownRecipesForLocalPlayer())
                {
                    customSaddleConfiguredDbId = dbId;
                }

                return bearSaddlePrefab;
            }
            catch (Exception ex)
            {
                Log.LogError("[lorralio-bear] 1.2.0 Bear Saddle registration failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Adds the prefab to the private item list if it is absent, then rebuilds the lookup
        /// through UpdateRegisters on every call. EnsureDedicatedBearSaddle clones again on any
        /// tick where the lookup by name still misses.
        /// </summary>
        private static void RegisterItemInObjectDB(ObjectDB db, GameObject itemPrefab)
        {
            if (db == null || itemPrefab == null)
            {
                return;
            }

            FieldInfo itemsField = AccessTools.Field(typeof(ObjectDB), "m_items");
            IList items = itemsField != null ? itemsField.GetValue(db) as IList : null;
            if (items != null && !items.Contains(itemPrefab))
            {
                items.Add(itemPrefab);
            }

            MethodInfo updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (updateRegisters != null)
            {
                updateRegisters.Invoke(db, null);
            }
        }

        /// <summary>
        /// Adds the prefab to the scene list and the named-prefab dictionary. The key is always the
        /// hash of BearSaddleItemPrefabName, whatever prefab is passed in.
        /// </summary>
        private static void RegisterPrefabInZNetScene(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null)
            {
                return;
            }

            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            FieldInfo namedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            IDictionary namedPrefabs = namedPrefabsField != null ? namedPrefabsField.GetValue(scene) as IDictionary : null;
            if (namedPrefabs != null)
            {
                int hash = GetValheimStableHash(BearSaddleItemPrefabName);
                namedPrefabs[hash] = prefab;
            }
        }

        /// <summary>
        /// Uses the game's own GetStableHashCode when reflection finds it. Otherwise two
        /// accumulators take alternating characters, even ones into hash1 and odd ones into hash2.
        /// An odd-length string's last character goes only into hash1, and arithmetic wraps in C#'s
        /// default unchecked context.
        /// </summary>
        private static int GetValheimStableHash(string value)
        {
            try
            {
                Type extensions = AccessTools.TypeByName("StringExtensionMethods");
                if (extensions != null)
                {
                    MethodInfo method = extensions.GetMethod("GetStableHashCode", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                    if (method != null)
                    {
                        return (int)method.Invoke(null, new object[] { value });
                    }
                }
            }
            catch
            {
                // Fallback below.
            }

            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < value.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ value[i];
                if (i == value.Length - 1)
                {
                    break;
                }

                hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
            }

            return hash1 + (hash2 * 1566083941);
        }

        /// <summary>
        /// Returns true when a recipe with this name is already listed. Otherwise it needs the
        /// saddle item, nails, a bear hide, fine wood and the workbench, and logs a warning and
        /// returns false on each tick while any of them is missing.
        /// </summary>
        private static bool EnsureBearSaddleRecipe(ObjectDB db, ZNetScene scene, GameObject customPrefab)
        {
            if (db == null || scene == null || customPrefab == null)
            {
                return false;
            }

            FieldInfo recipesField = AccessTools.Field(typeof(ObjectDB), "m_recipes");
            IList recipes = recipesField != null ? recipesField.GetValue(db) as IList : null;
            if (recipes == null)
            {
                Log.LogError("[lorralio-bear] ObjectDB.m_recipes was not found; Bear Saddle recipe cannot be added.");
                return false;
            }

            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe existing = recipes[i] as Recipe;
                if (existing != null && existing.name == BearSaddleRecipeName)
                {
                    return true;
                }
            }

            ItemDrop customItem = customPrefab.GetComponent<ItemDrop>();
            GameObject bronzeNails = ResolveItemPrefab(db, "BronzeNails");
            GameObject bearHide = ResolveBearHidePrefab(db);
            GameObject fineWood = ResolveItemPrefab(db, "FineWood");
            GameObject workbench = scene.GetPrefab("piece_workbench");

            ItemDrop bronzeNailsItem = bronzeNails != null ? bronzeNails.GetComponent<ItemDrop>() : null;
            ItemDrop bearHideItem = bearHide != null ? bearHide.GetComponent<ItemDrop>() : null;
            ItemDrop fineWoodItem = fineWood != null ? fineWood.GetComponent<ItemDrop>() : null;
            CraftingStation workbenchStation = workbench != null ? workbench.GetComponent<CraftingStation>() : null;

            if (customItem == null || bronzeNailsItem == null || bearHideItem == null || fineWoodItem == null || workbenchStation == null)
            {
                Log.LogWarning("[lorralio-bear] Bear Saddle recipe waiting for resources/station. BronzeNails=" + (bronzeNailsItem != null) + ", BearHide=" + (bearHideItem != null) + ", FineWood=" + (fineWoodItem != null) + ", Workbench=" + (workbenchStation != null));
                return false;
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = BearSaddleRecipeName;
            recipe.m_item = customItem;
            recipe.m_amount = 1;
            // The saddle costs 20 bronze nails, 5 of the resolved hide and 10 fine wood, yields 1
            // saddle, and needs a workbench of level 1.
            recipe.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = bronzeNailsItem, m_amount = 20 },
                new Piece.Requirement { m_resItem = bearHideItem, m_amount = 5 },
                new Piece.Requirement { m_resItem = fineWoodItem, m_amount = 10 }
            };

            SetFieldIfPresent(recipe, "m_craftingStation", workbenchStation);
            SetFieldIfPresent(recipe, "m_minStationLevel", 1);
            SetFieldIfPresent(recipe, "m_enabled", true);

            recipes.Add(recipe);
            Log.LogInfo("[lorralio-bear] 1.2.0 Bear Saddle recipe added: 20 Bronze Nails + 5 " + bearHide.name + " + 10 Fine Wood at Workbench.");
            return true;
        }

        /// <summary>
        /// Returns the first name that ObjectDB knows, in argument order, or null.
        /// </summary>
        private static GameObject ResolveItemPrefab(ObjectDB db, params string[] prefabNames)
        {
            if (db == null || prefabNames == null)
            {
                return null;
            }

            for (int i = 0; i < prefabNames.Length; i++)
            {
                GameObject prefab = db.GetItemPrefab(prefabNames[i]);
                if (prefab != null)
                {
                    return prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Known hide names are tried first. Otherwise the item list is scanned, and the first
        /// prefab whose name or display name contains a bear word and a hide word wins, so the
        /// result depends on item order.
        /// </summary>
        private static GameObject ResolveBearHidePrefab(ObjectDB db)
        {
            GameObject canonicalBearHide = ResolveItemPrefab(db, "BjornHide", "BearHide", "BjornPelt", "BearPelt", "BjornSkin", "BearSkin");
            if (canonicalBearHide != null)
            {
                return canonicalBearHide;
            }

            // Last-resort auto-detect for mods/Valheim versions that rename the item.
            FieldInfo itemsField = AccessTools.Field(typeof(ObjectDB), "m_items");
            IList items = itemsField != null ? itemsField.GetValue(db) as IList : null;
            if (items == null)
            {
                return null;
            }

            for (int i = 0; i < items.Count; i++)
            {
                GameObject prefab = items[i] as GameObject;
                if (prefab == null)
                {
                    continue;
                }

                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                string lowerName = prefab.name != null ? prefab.name.ToLowerInvariant() : string.Empty;
                string itemName = itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null && itemDrop.m_itemData.m_shared.m_name != null
                    ? itemDrop.m_itemData.m_shared.m_name.ToLowerInvariant()
                    : string.Empty;

                bool bearLike = lowerName.Contains("bjorn") || lowerName.Contains("bear") || itemName.Contains("bjorn") || itemName.Contains("bear");
                bool hideLike = lowerName.Contains("hide") || lowerName.Contains("pelt") || lowerName.Contains("skin") || itemName.Contains("hide") || itemName.Contains("pelt") || itemName.Contains("skin");

                if (bearLike && hideLike)
                {
                    Log.LogInfo("[lorralio-bear] Bear hide auto-detected as prefab '" + prefab.name + "'.");
                    return prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the private m_saddleItem on the bear prefab and on every loaded bear, every tick.
        /// This replaces the Lox saddle item copied in SetupBearRiding.
        /// </summary>
        private static void ApplyDedicatedBearSaddleToBears(ZNetScene scene, ItemDrop bearSaddleItem)
        {
            if (scene == null || bearSaddleItem == null)
            {
                return;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo saddleItemField = typeof(Tameable).GetField("m_saddleItem", flags);
            if (saddleItemField == null)
            {
                return;
            }

            GameObject bearPrefab = scene.GetPrefab(BearPrefabName);
            Tameable bearPrefabTameable = bearPrefab != null ? bearPrefab.GetComponent<Tameable>() : null;
            if (bearPrefabTameable != null)
            {
                saddleItemField.SetValue(bearPrefabTameable, bearSaddleItem);
            }

            Tameable[] tameables = UnityEngine.Object.FindObjectsOfType<Tameable>();
            for (int i = 0; i < tameables.Length; i++)
            {
                if (IsBearTameable(tameables[i]))
                {
                    saddleItemField.SetValue(tameables[i], bearSaddleItem);
                }
            }
        }

        /// <summary>
        /// Tries each method name in turn and invokes the first parameterless one found. It returns
        /// true only then, so the saddle ObjectDB is marked configured only after a real refresh.
        /// </summary>
        private static bool RefreshKnownRecipesForLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            string[] names = new string[] { "UpdateKnownRecipesList", "UpdateKnownRecipes" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    MethodInfo method = AccessTools.Method(typeof(Player), names[i]);
                    if (method != null && method.GetParameters().Length == 0)
                    {
                        method.Invoke(player, null);
                        return true;
                    }
                }
                catch
                {
                    // Keep recipe refresh non-fatal.
                }
            }

            return false;
        }

        /// <summary>
        /// Gives the bear prefab a logical saddle cloned from the Lox Sadle and a mount point, then
        /// writes both into the bear's private saddle fields. The clone has no renderers, stays
        /// inactive and has its colliders disabled, since the visible saddle is the separate mesh.
        /// It returns false and logs when a required field, component or visual root is missing.
        /// </summary>
        private static bool SetupBearRiding(
            GameObject bear,
            GameObject lox,
            Tameable bearTame,
            Tameable loxTame)
        {
            try
            {
                BindingFlags flags =
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic;

                FieldInfo saddleItemField = typeof(Tameable).GetField("m_saddleItem", flags);
                FieldInfo saddleField = typeof(Tameable).GetField("m_saddle", flags);

                if (saddleItemField == null || saddleField == null)
                {
                    Log.LogError("[lorralio-bear] Tameable saddle fields were not found.");
                    return false;
                }

                // Takes the Lox saddle from its Tameable field, or failing that the first
                // component whose type name is Sadle in the Lox hierarchy.
                Component loxSaddle = saddleField.GetValue(loxTame) as Component;

                if (loxSaddle == null)
                {
                    loxSaddle = FindComponentByTypeName(lox, "Sadle");
                }

                if (loxSaddle == null)
                {
                    Log.LogError("[lorralio-bear] Vanilla Lox Sadle component was not found.");
                    return false;
                }

                Transform bearVisual = FindVisualRoot(bear);
                if (bearVisual == null)
                {
                    Log.LogError("[lorralio-bear] Bjorn Visual root was not found.");
                    return false;
                }

                Transform bearAnchor = FindChildRecursive(bear.transform, "Spine_02");
                if (bearAnchor == null)
                {
                    bearAnchor = FindChildRecursive(bear.transform, "Chest");
                }
                if (bearAnchor == null)
                {
                    bearAnchor = FindChildRecursive(bear.transform, "Spine_01");
                }

                if (bearAnchor == null)
                {
                    bearAnchor = bearVisual;
                }

                Transform bearTransform = bear.transform;
                // These are world positions built from the prefab's pose. SetParent with
                // worldPositionStays turns them into local positions under the bear.
                Vector3 saddlePosition =
                    (bearAnchor.position +
                     (bearTransform.up * -0.1f) +
                     (bearTransform.forward * 1.2f) +
                     (bearTransform.right * 0.6f));

                Quaternion saddleRotation = bearTransform.rotation;

                // The rider point sits CubScale (0.55) above the anchor, 0.3 forward and 0.05
                // right, whereas the logical saddle is placed 1.2 forward and 0.6 right.
                Vector3 mountPosition =
                    (bearAnchor.position +
                     (bearTransform.up * CubScale) +
                     (bearTransform.forward * 0.3f) +
                     (bearTransform.right * 0.05f));

                // An existing clone is reused, so running setup again does not stack saddles on
                // the prefab.
                Transform existingSaddleRoot = FindChildRecursive(bear.transform, SaddleObjectName);

                Component saddleClone =
                    existingSaddleRoot != null
                        ? existingSaddleRoot.GetComponent(loxSaddle.GetType())
                        : null;

                if (saddleClone == null)
                {
                    // The clone is parented to the bear prefab, so every bear spawned from it
                    // carries the logical saddle.
                    GameObject cloneRoot =
                        UnityEngine.Object.Instantiate(
                            loxSaddle.gameObject,
                            bear.transform);

                    cloneRoot.name = SaddleObjectName;
                    cloneRoot.SetActive(false); // Keep logical saddle invisible; real visual comes from SaddleLox attach.

                    Renderer[] cloneRenderers =
                        cloneRoot.GetComponentsInChildren<Renderer>(true);

                    for (int i = 0; i < cloneRenderers.Length; i++)
                    {
                        if (cloneRenderers[i] != null)
                        {
                            UnityEngine.Object.DestroyImmediate(cloneRenderers[i]);
                        }
                    }

                    saddleClone =
                        cloneRoot.GetComponent(loxSaddle.GetType());

                    // A clone without the Sadle type is destroyed and setup stops without touching
                    // the bear's Tameable.
                    if (saddleClone == null)
                    {
                        UnityEngine.Object.DestroyImmediate(cloneRoot);
                        Log.LogError("[lorralio-bear] Lox Sadel clone lost its Sadle component.");
                        return false;
                    }
                }

                // Keep the logical saddle nested under Bjorn. It can handle network/ZDO/control logic, but its renderer is removed and it stays invisible.
                saddleClone.transform.SetParent(bear.transform, true);
                saddleClone.transform.position = saddlePosition;
                saddleClone.transform.rotation = saddleRotation;
                saddleClone.transform.localScale = Vector3.one;
                // The use range is set to 12 and the hover text to the saddle item's display name,
                // on whichever fields the clone actually has.
                SetFieldIfPresent(saddleClone, "m_maxUseRange", 12f);
                SetFieldIfPresent(saddleClone, "m_hoverText", BearSaddleItemDisplayName);

                Transform mountPoint = FindChildRecursive(bear.transform, MountPointName);

                // A new mount point is created at scene root and moved under the bear by the
                // SetParent call that follows.
                if (mountPoint == null)
                {
                    GameObject mountPointRoot = new GameObject(MountPointName);
                    mountPoint = mountPointRoot.transform;
                }

                mountPoint.SetParent(bear.transform, true);
                mountPoint.position = mountPosition;
                mountPoint.rotation = saddleRotation;
                mountPoint.localScale = Vector3.one;

                SetFieldIfPresent(saddleClone, "m_attachPoint", mountPoint);

                PrepareBearSaddleRuntimeRefs(saddleClone, bear);

                // The bear temporarily takes the Lox saddle item until
                // ApplyDedicatedBearSaddleToBears replaces it with the dedicated one.
                saddleItemField.SetValue(bearTame, saddleItemField.GetValue(loxTame));
                saddleField.SetValue(bearTame, saddleClone);

                Collider[] saddleColliders = saddleClone.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < saddleColliders.Length; i++)
                {
                    if (saddleColliders[i] != null)
                    {
                        saddleColliders[i].enabled = false;
                    }
                }

                Log.LogInfo(
                    "[lorralio-bear] 1.1.4 FINAL riding setup. disabled logical saddle colliders=" +
                    saddleColliders.Length +
                    ", logical saddle distance from bear root=" +
                    Vector3.Distance(bear.transform.position, saddleClone.transform.position).ToString("0.00") +
                    "m, rider mountPoint distance=" +
                    Vector3.Distance(bear.transform.position, mountPoint.position).ToString("0.00") +
                    "m, colliders=" + saddleColliders.Length);

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("[lorralio-bear] Bear riding setup failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the direct child named "Visual", or the creature root itself when there is no
        /// such child.
        /// </summary>
        private static Transform FindVisualRoot(
            GameObject creature)
        {
            if (creature == null)
            {
                return null;
            }

            Transform visual =
                creature.transform.Find("Visual");

            if (visual == null)
            {
                return creature.transform;
            }

            return visual;
        }

        /// <summary>
        /// Matches on the simple type name across the root and all descendants, including inactive
        /// ones, and returns the first match in hierarchy order.
        /// </summary>
        private static Component FindComponentByTypeName(
            GameObject root,
            string typeName)
        {
            if (root == null)
            {
                return null;
            }

            Component[] components =
                root.GetComponentsInChildren<Component>(true);

            for (int i = 0; i < components.Length; i++)
            {
                Component component =
                    components[i];

                if (component == null)
                {
                    continue;
                }

                if (component.GetType().Name == typeName)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// The search includes the root itself and inactive descendants, and returns the first
        /// exact name match.
        /// </summary>
        private static Transform FindChildRecursive(
            Transform root,
            string wantedName)
        {
            if (root == null)
            {
                return null;
            }

            Transform[] transforms =
                root.GetComponentsInChildren<Transform>(true);

            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate =
                    transforms[i];

                if (candidate == null)
                {
                    continue;
                }

                if (candidate.name == wantedName)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the bear-to-Lox height ratio clamped to 0.45–0.85. Example: 2.0 / 4.0 gives 0.5,
        /// while 4 / 3 is clamped to 0.85. If either height is 0.1 or less, the result is 0.65.
        /// </summary>
        private static float CalculateSizeRatio(
            Transform bearVisual,
            Transform loxVisual)
        {
            float bearHeight =
                GetRendererHeight(bearVisual);

            float loxHeight =
                GetRendererHeight(loxVisual);

            if (bearHeight > 0.1f && loxHeight > 0.1f)
            {
                return Mathf.Clamp(
                    bearHeight / loxHeight,
                    0.45f,
                    0.85f);
            }

            return 0.65f;
        }

        /// <summary>
        /// Returns the height of the world-space bounds enclosing all renderers, skipping those
        /// whose GameObject name contains "saddle", or 0 when none remain.
        /// </summary>
        private static float GetRendererHeight(
            Transform root)
        {
            Renderer[] renderers =
                root.GetComponentsInChildren<Renderer>(true);

            bool found = false;
            Bounds bounds = new Bounds();

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];

                if (renderer == null)
                {
                    continue;
                }

                string name =
                    renderer.gameObject.name ?? string.Empty;

                if (name.IndexOf(
                        "saddle",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(
                        renderer.bounds);
                }
            }

            if (!found)
            {
                return 0.0f;
            }

            return bounds.size.y;
        }

        /// <summary>
        /// Searches the raw m_prefabs list by exact name and returns the first match. The
        /// ZNetScene.Awake prefix uses this instead of GetPrefab.
        /// </summary>
        private static GameObject FindPrefabInSceneList(ZNetScene scene, string prefabName)
        {
            if (scene == null || scene.m_prefabs == null)
            {
                return null;
            }

            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab != null && prefab.name == prefabName)
                {
                    return prefab;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies public instance fields by name from source to destination. Readonly targets are
        /// skipped, as are pairs whose types are not assignable either way. Reference-type fields
        /// end up pointing at the same objects, and any value that fails to assign is skipped.
        /// </summary>
        private static void CopyPublicFields(Component destination, Component source)
        {
            if (destination == null || source == null)
            {
                return;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            FieldInfo[] sourceFields = source.GetType().GetFields(flags);
            Type destinationType = destination.GetType();

            for (int i = 0; i < sourceFields.Length; i++)
            {
                FieldInfo sourceField = sourceFields[i];
                FieldInfo destinationField = destinationType.GetField(sourceField.Name, flags);
                if (destinationField == null || destinationField.IsInitOnly)
                {
                    continue;
                }

                if (!destinationField.FieldType.IsAssignableFrom(sourceField.FieldType) && !sourceField.FieldType.IsAssignableFrom(destinationField.FieldType))
                {
                    continue;
                }

                try
                {
                    destinationField.SetValue(destination, sourceField.GetValue(source));
                }
                catch
                {
                    // Keep cloning robust across data types.
                }
            }
        }

        /// <summary>
        /// Returns an already registered cub, so the prefab is added only once. Otherwise it clones
        /// the bear under the inactive offspring root, scales it by CubScale, and removes drops,
        /// taming and breeding. A Growup then turns it into the bear prefab after GrowTime.
        /// </summary>
        internal static GameObject RegisterCubBeforeSceneAwake(ZNetScene scene)
        {
            if (scene == null || Instance == null)
            {
                return null;
            }

            GameObject existingCub = FindPrefabInSceneList(scene, CubPrefabName);
            if (existingCub != null)
            {
                return existingCub;
            }

            GameObject bearPrefab = FindPrefabInSceneList(scene, BearPrefabName);
            if (bearPrefab == null)
            {
                if (Log != null)
                {
                    Log.LogError("[lorralio-bear] Vanilla prefab 'Bjorn' was not found.");
                }

                return null;
            }

            if (Instance.offspringRoot == null)
            {
                Instance.offspringRoot = new GameObject("melbeza_offspring_root");
                Instance.offspringRoot.transform.SetParent(Instance.transform, false);
                Instance.offspringRoot.SetActive(false);
            }

            // Because the parent is inactive, the clone does not start acting as a live creature
            // while it serves as a template.
            GameObject cub = UnityEngine.Object.Instantiate(bearPrefab, Instance.offspringRoot.transform);
            cub.name = CubPrefabName;
            cub.transform.localScale = cub.transform.localScale * CubScale;

            CharacterDrop drop = cub.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }

            Tameable tameable = cub.GetComponent<Tameable>();
            if (tameable != null)
            {
                UnityEngine.Object.DestroyImmediate(tameable);
            }

            Procreation procreation = cub.GetComponent<Procreation>();
            if (procreation != null)
            {
                UnityEngine.Object.DestroyImmediate(procreation);
            }

            Growup growup = cub.GetComponent<Growup>();
            if (growup == null)
            {
                growup = cub.AddComponent<Growup>();
            }

            growup.m_grownPrefab = bearPrefab;
            growup.m_growTime = GrowTime;
            // The cub is appended to the scene list before ZNetScene.Awake processes that list.
            scene.m_prefabs.Add(cub);

            if (Log != null)
            {
                Log.LogInfo("[lorralio-bear] Early-registered persistent bear cub prefab.");
            }

            return cub;
        }

        /// <summary>
        /// Makes the bear prefab tameable and able to breed, using the Lox as the source of default
        /// values, and then builds the riding setup. Tameable and Procreation are added and filled
        /// from the Lox only when missing, and the fixed timings and the cub offspring are applied
        /// either way. The result of SetupBearRiding does not change the return value.
        /// </summary>
        internal static bool ConfigureBearCoreBeforeSceneAwake(ZNetScene scene, GameObject cub)
        {
            if (scene == null || cub == null)
            {
                return false;
            }

            GameObject bear = FindPrefabInSceneList(scene, BearPrefabName);
            GameObject lox = FindPrefabInSceneList(scene, LoxPrefabName);
            if (bear == null || lox == null)
            {
                if (Log != null)
                {
                    Log.LogError("[lorralio-bear] Bjorn or Lox prefab was not found.");
                }

                return false;
            }

            MonsterAI monsterAI = bear.GetComponent<MonsterAI>();
            Tameable loxTame = lox.GetComponent<Tameable>();
            Procreation loxProcreation = lox.GetComponent<Procreation>();

            if (monsterAI == null || loxTame == null || loxProcreation == null)
            {
                if (Log != null)
                {
                    Log.LogError("[lorralio-bear] Required vanilla Bjorn/Lox components were not found.");
                }

                return false;
            }

            Tameable tameable = bear.GetComponent<Tameable>();
            if (tameable == null)
            {
                tameable = bear.AddComponent<Tameable>();
                CopyPublicFields(tameable, loxTame);
            }

            tameable.m_commandable = true;
            tameable.m_startsTamed = false;
            tameable.m_tamingTime = TamingTime;
            tameable.m_fedDuration = FedDuration;

            // A null consume list is replaced with an empty one. The coroutine fills in the real
            // foods later.
            if (monsterAI.m_consumeItems == null)
            {
                monsterAI.m_consumeItems = new List<ItemDrop>();
            }

            Procreation procreation = bear.GetComponent<Procreation>();
            if (procreation == null)
            {
                procreation = bear.AddComponent<Procreation>();
                CopyPublicFields(procreation, loxProcreation);
            }

            procreation.m_maxCreatures = MaxNearbyBears;
            procreation.m_pregnancyChance = PregnancyChance;
            procreation.m_pregnancyDuration = PregnancyDuration;
            procreation.m_offspring = cub;

            SetupBearRiding(bear, lox, tameable, loxTame);

            if (Log != null)
            {
                Log.LogInfo("[lorralio-bear] Early-configured Bjorn taming, breeding and Lox riding system.");
            }

            return true;
        }
    }
}
