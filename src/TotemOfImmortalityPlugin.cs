/*
 * Turns a cloned vanilla shop item into a single-use save from death, using Harmony patches and
 * reflection on the game's types. Awake installs patches, loads the icon, WAV, CSV clip and MP4
 * path from beside the DLL, then retries registration each second until StatsManager's item
 * catalog is filled; registration clones a donor prefab and Item asset and hands the
 * ItemAttributes to REPOLib. Damage and death prefixes call TryActivateTotem, which needs a
 * carried TotemItemMarker, restores one health, opens the shared InvincibleUntil window, consumes
 * the marker and starts sound and video. Shop prefixes inject the item once per shop; price
 * postfixes pin its price to ShopPrice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FanTotemOfImmortality
{
    /// <summary>
    /// The hard dependency makes BepInEx refuse to load this plugin when REPOLib is absent, which
    /// TryRegisterItem relies on because it looks up REPOLib.Modules.Items.RegisterItem by
    /// reflection and throws when it is missing.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class TotemOfImmortalityPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches created by this plugin.
        /// </summary>
        public const string PluginGuid = "fan.TotemOfImmortality";
        public const string PluginName = "Totem of Immortality";
        public const string PluginVersion = "0.1.21";

        /// <summary>
        /// Used both as the cloned prefab's name and as the cloned Item asset's name;
        /// IsTotemItemData matches it case-insensitively, so changing it changes how catalog
        /// entries, shop rows and price calls are recognised.
        /// </summary>
        private const string ItemAssetName = "Item Totem of Immortality";
        private const string DisplayName = "Totem of Immortality";
        /// <summary>
        /// Written into the Value's equal min and max bounds and returned by every PriceGet postfix
        /// when a call concerns the totem. Kept as an int so it converts exactly to float, double
        /// and long results.
        /// </summary>
        private const int ShopPrice = 10000;
        /// <summary>
        /// Added to Time.unscaledTime at activation and passed as the effect duration.
        /// SetHealthAndSync also writes it into the game's own invincibleTimer.
        /// </summary>
        private const float InvulnerabilitySeconds = 5f;
        /// <summary>
        /// Passed to ObjLoader.Load together with totem.obj; the returned Size, not this constant,
        /// then drives the grab collider's position and dimensions in ApplyTotemModel.
        /// </summary>
        private const float VisualHeight = 0.48f;
        // Plane-only padding multiplier. This intentionally does not inflate the video
        // root or apply a UV crop, so the player body/avatar is not encompassed in scale.
        internal const float EffectPlaneDisplayMultiplier = 6.0f;
        // Raises the vertical center of the video planes above the player body pivot.
        private const float EffectPlaneOffsetUp = 0.95f;

        private static ManualLogSource Log;
        private static Harmony Harmony;
        private static TotemOfImmortalityPlugin Instance;
        /// <summary>
        /// The cloned Item asset accepted by REPOLib. It stays null until TryRegisterItem succeeds,
        /// and IsTotemItemData compares against it by reference before trying any name match.
        /// </summary>
        private static object RegisteredItem;
        /// <summary>
        /// The cloned or newly created Value whose bounds are both ShopPrice;
        /// IsRegisteredTotemValue checks identity with it first, the cheapest of its tests.
        /// </summary>
        private static object RegisteredValue;
        private static GameObject RegisteredPrefab;
        private static bool IsRegistered;
        /// <summary>
        /// Unscaled-time deadline of the invulnerability window. Every damage and death prefix
        /// returns false while Time.unscaledTime is below it; TryActivateTotem resets it to 0 when
        /// health cannot be restored. Unscaled time keeps the window at real seconds whatever the
        /// time scale.
        /// </summary>
        private static float InvincibleUntil;
        /// <summary>
        /// Instance ID of the ShopManager last seen by ShopPopulatePrefix; int.MinValue means none.
        /// A different ID marks a new shop and re-arms TotemInjectedThisShop.
        /// </summary>
        private static int LastShopManagerId = int.MinValue;
        /// <summary>
        /// Set after a successful forced spawn so repeated population calls for the same shop only
        /// re-clamp the price instead of spawning a second totem.
        /// </summary>
        private static bool TotemInjectedThisShop;
        /// <summary>
        /// One-shot latch shared by the three inventory diagnostics in FindTotemInLocalInventory,
        /// so only the first of those messages ever reaches the log.
        /// </summary>
        private static bool InventoryProbeLogged;
        /// <summary>
        /// Keeps the no-totem warning to one message per run of misses; a successful activation
        /// re-arms it.
        /// </summary>
        private static bool MissingTotemLogged;
        private static bool PriceGetterClampLogged;
        /// <summary>
        /// Instance field read only in Update; holds the unscaled time before which the shop price
        /// guard is skipped, giving at most two guard passes per second.
        /// </summary>
        private float nextShopPriceGuardAt;
        private static string PluginDirectory;
        private static Texture2D TotemTexture;
        private static AudioClip ActivationSoundClip;
        /// <summary>
        /// Pose data parsed from totem_effect.csv. It may be null, and GetEffectLocalCenter and
        /// PopulateActivationEffect fall back to a zero center and four planes in that case.
        /// </summary>
        private static TotemEffectClip EffectClip;
        private static string EffectVideoPath;
        private static Sprite TotemIcon;
        /// <summary>
        /// Shared template material; each effect gets its own copy in PopulateActivationEffect, so
        /// per-effect changes never reach this instance or other effects.
        /// </summary>
        private static Material EffectMaterial;
        /// <summary>
        /// Shared 2 by 2 quad mesh used by every effect plane; created in LoadVisualAssets and
        /// recreated on demand if it is null.
        /// </summary>
        private static Mesh EffectQuad;

        private void Awake()
        {
            // Instance and Log are assigned before anything else because the static patch methods
            // and helpers log through Log as soon as patches are installed.
            Instance = this;
            Log = Logger;
            // Info.Location is the plugin DLL's path, so png, wav, csv, mp4 and obj files are all
            // read from the DLL's folder; a null directory falls back to the BepInEx plugin root.
            PluginDirectory = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            Harmony = new Harmony(PluginGuid);

            // Patches go in before registration so the RunStartStats and GenerateDone postfixes
            // can also register the item. A throw in any step is logged and skips the steps after
            // it, so a patch failure also leaves assets unloaded and the retry coroutine
            // unstarted.
            try
            {
                ApplyPatches();
                LoadVisualAssets();
                StartCoroutine(RegistrationRetry());
                Log.LogInfo("Totem of Immortality loaded. Waiting for the item catalog to be ready.");
            }
            catch (Exception ex)
            {
                Log.LogError("Plugin initialization failed: " + ex);
            }
        }

        /// <summary>
        /// Resolves the local player's Transform without a level reference: PlayerAvatar.instance
        /// is tried first when it counts as local, then every PlayerAvatar, including inactive
        /// ones, is scanned and the first local one with a Transform wins. Returns null outside a
        /// level or when the type is missing.
        /// </summary>
        private static Transform FindLocalAvatarTransform()
        {
            Type avatarType = FindGameType("PlayerAvatar");
            if (avatarType == null)
            {
                return null;
            }

            object instance = GetStaticMember(avatarType, "instance");
            if (instance != null && IsLocalAvatar(instance))
            {
                Transform instanceTransform = ResolveAvatarTransform(instance);
                if (instanceTransform != null)
                {
                    return instanceTransform;
                }
            }

            UnityEngine.Object[] avatars = UnityEngine.Object.FindObjectsOfType(avatarType, true);
            foreach (UnityEngine.Object avatarObject in avatars)
            {
                if (IsLocalAvatar(avatarObject))
                {
                    Transform transform = ResolveAvatarTransform(avatarObject);
                    if (transform != null)
                    {
                        return transform;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs once per frame on the plugin object: the G key launches the effect preview, and the
        /// price guard runs only after registration and only while ShopManager.instance is
        /// non-null.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.G))
            {
                LaunchThreeDimensionalEffectTest();
            }

            // Last-resort client/shop guard. This only handles the immortality totem,
            // and runs only while a ShopManager instance exists.
            if (IsRegistered && Time.unscaledTime >= nextShopPriceGuardAt)
            {
                // The next slot is scheduled before the shop check, so the reflection lookup of
                // ShopManager.instance also runs at most twice per second when no shop exists.
                nextShopPriceGuardAt = Time.unscaledTime + 0.5f;
                if (GetStaticMember(FindGameType("ShopManager"), "instance") != null)
                {
                    ForceFixedTotemPrice("active shop runtime guard");
                }
            }
        }

        /// <summary>
        /// Preview of the activation effect on the local player, placed with the same math as
        /// SpawnActivationEffect but with a fixed 5-second duration and without touching health,
        /// the totem or the invulnerability window.
        /// </summary>
        private static void LaunchThreeDimensionalEffectTest()
        {
            try
            {
                if (string.IsNullOrEmpty(EffectVideoPath) || !File.Exists(EffectVideoPath))
                {
                    Log.LogError("G TEST failed: effect_video.mp4 is missing next to the plugin DLL.");
                    return;
                }

                Transform player = FindLocalAvatarTransform();
                if (player == null)
                {
                    Log.LogError("G TEST failed: could not find the local PlayerAvatar transform. Enter a level before pressing G.");
                    return;
                }

                // Only one diagnostic test effect may exist at a time.
                GameObject previous = GameObject.Find("Totem_G_3D_Effect_Test");
                // GameObject.Find sees only active objects, and Destroy takes effect at the end of
                // the frame, so the old preview disappears after the new one is created under the
                // same name.
                if (previous != null)
                {
                    UnityEngine.Object.Destroy(previous);
                }

                // Worked example: player at (10, 0, 4) with yaw 90 gives effectCenter (10, 0.95,
                // 4). Only yaw is kept, so a tilted avatar does not tilt the planes.
                Vector3 effectOffset = Vector3.up * EffectPlaneOffsetUp;
                Quaternion effectRotation = Quaternion.Euler(0f, player.eulerAngles.y, 0f);
                Vector3 effectCenter = player.position + (effectRotation * effectOffset);

                GameObject effectRoot = new GameObject("Totem_G_3D_Effect_Test");
                effectRoot.transform.rotation = effectRotation;
                // The root is shifted back by the rotated mean start position, so the CSV's
                // first-frame pose center lands on effectCenter; with a local center of (0, 0.2,
                // 0) the root sits at (10, 0.75, 4).
                effectRoot.transform.position = effectCenter - (effectRotation * GetEffectLocalCenter());
                effectRoot.transform.localScale = Vector3.one;

                // The gameplay path and G test use the exact same effect-start data.
                if (!PopulateActivationEffect(effectRoot, 5f))
                {
                    // PopulateActivationEffect may already have added plane children before
                    // failing; destroying the root removes them together with it.
                    UnityEngine.Object.Destroy(effectRoot);
                    Log.LogError("G TEST failed: could not create the 3D effect planes/material.");
                    return;
                }

                Log.LogInfo("G TEST started on the local PlayerAvatar at +" + EffectPlaneOffsetUp.ToString("F2", CultureInfo.InvariantCulture) + "m vertical offset; four original MP4 3D planes; plane display=" + EffectPlaneDisplayMultiplier.ToString("F1", CultureInfo.InvariantCulture) + "x; no 2D camera preview.");
            }
            catch (Exception ex)
            {
                Log.LogError("G TEST failed while creating the 3D effect: " + ex);
            }
        }

        private void OnDestroy()
        {
            try
            {
                if (Harmony != null)
                {
                    // Removes every patch registered under PluginGuid, including prefixes on
                    // damage and death; failures while the game shuts down are swallowed.
                    Harmony.UnpatchSelf();
                }
            }
            catch
            {
                // Ignore shutdown patch-removal failures.
            }
        }

        /// <summary>
        /// Installs every hook through reflection so missing game types or methods only skip their
        /// hook. Registration postfixes, lethal-damage prefixes with two death fallbacks, shop
        /// population and initialisation hooks, PriceGet clamps, and ValuableObject postfixes are
        /// installed in that order; the ValuableObject ones include Update and LateUpdate, so the
        /// clamp postfix runs every frame for every valuable in the scene.
        /// </summary>
        private void ApplyPatches()
        {
            PatchPostfix(FindGameType("StatsManager"), "RunStartStats", "RunStartStatsPostfix");
            // GenerateDone reuses the registration postfix, giving a second registration chance
            // once a level has finished generating.
            PatchPostfix(FindGameType("LevelGenerator"), "GenerateDone", "RunStartStatsPostfix");

            Type playerHealth = FindGameType("PlayerHealth");
            if (playerHealth != null)
            {
                // Every Hurt overload whose first parameter is int gets the same prefix, which
                // reads that first argument as the damage through the __0 name.
                List<MethodInfo> hurtMethods = FindHurtMethods(playerHealth);
                foreach (MethodInfo hurtMethod in hurtMethods)
                {
                    Harmony.Patch(
                        hurtMethod,
                        prefix: NewHarmonyMethod("HurtPrefix"));
                    Log.LogInfo("Lethal-hit hook installed on PlayerHealth.Hurt(" + string.Join(", ", Array.ConvertAll(hurtMethod.GetParameters(), p => p.ParameterType.Name)) + ").");
                }
                // With no matching Hurt overload the PlayerHealth.Death and
                // PlayerAvatar.PlayerDeath prefixes are the only activation paths, which fire
                // later, after the game has already decided the player dies.
                if (hurtMethods.Count == 0)
                {
                    Log.LogWarning("No PlayerHealth.Hurt overload with an initial int damage parameter was found. Death fallback remains enabled.");
                }
                PatchPrefix(playerHealth, "Death", "HealthDeathPrefix", Type.EmptyTypes);
            }

            Type playerAvatar = FindGameType("PlayerAvatar");
            if (playerAvatar != null)
            {
                PatchPrefix(playerAvatar, "PlayerDeath", "PlayerDeathPrefix", new[] { typeof(int) });
            }

            Type punManager = FindGameType("PunManager");
            // The prefix of ShopPopulateItemVolumes performs the forced spawn before the game
            // fills volumes; the postfix re-clamps the price after the game's own spawning.
            MethodInfo populate = FindMethodByParameterCount(punManager, "ShopPopulateItemVolumes", 1);
            if (populate != null)
            {
                Harmony.Patch(populate,
                    prefix: NewHarmonyMethod("ShopPopulatePrefix"),
                    postfix: NewHarmonyMethod("ShopPopulatePostfix"));
            }
            else
            {
                Log.LogWarning("Could not find PunManager.ShopPopulateItemVolumes with one parameter; guaranteed shop insertion is unavailable.");
            }

            Type shopManager = FindGameType("ShopManager");
            // The postfix resets the per-shop injection state and clamps the price whenever a shop
            // initialises.
            MethodInfo shopInitialize = FindMethodByParameterCount(shopManager, "ShopInitialize", 1);
            if (shopInitialize != null)
            {
                Harmony.Patch(shopInitialize,
                    postfix: NewHarmonyMethod("ShopInitializePostfix"));
            }
            PatchPostfix(shopManager, "SetShopLevel", "ShopLevelPostfix");

            // Clamp the totem's price at the PriceGet calculation source instead of
            // repeatedly overriding the resulting UI text.
            PatchTotemPriceGetters();

            Type valuableObject = FindGameType("ValuableObject");
            // Each named method, every overload, gets the same postfix; it returns early for
            // valuables without a TotemItemMarker above or below them.
            PatchAllNamedMethods(valuableObject, "DollarValueSet", "ValuableDollarValueSetPostfix");
            PatchAllNamedMethods(valuableObject, "DollarValueSetLogic", "ValuableDollarValueSetPostfix");
            PatchAllNamedMethods(valuableObject, "DollarValueSetRPC", "ValuableDollarValueSetPostfix");
            PatchAllNamedMethods(valuableObject, "Update", "ValuableDollarValueSetPostfix");
            PatchAllNamedMethods(valuableObject, "LateUpdate", "ValuableDollarValueSetPostfix");
            // Adds a postfix on the MoveNext of DollarValueSet iterators, since the postfix on
            // DollarValueSet itself can run before the delayed write.
            PatchValuablePriceIterators(valuableObject);
        }

        private static HarmonyMethod NewHarmonyMethod(string methodName)
        {
            // Patch methods are looked up by name on this class, including private static ones; a
            // misspelled name yields null rather than an exception here.
            MethodInfo method = typeof(TotemOfImmortalityPlugin).GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return method == null ? null : new HarmonyMethod(method);
        }

        /// <summary>
        /// A null args array means the first method with that name, in whatever order reflection
        /// lists them; otherwise parameter types must match exactly. A missing target is logged as
        /// a warning.
        /// </summary>
        private static void PatchPrefix(Type type, string methodName, string patchName, Type[] args)
        {
            if (type == null)
            {
                return;
            }
            MethodInfo original = args == null ? FindMethod(type, methodName, null) : FindMethod(type, methodName, args);
            if (original == null)
            {
                Log.LogWarning("Could not find patch target: " + type.FullName + "." + methodName);
                return;
            }
            Harmony.Patch(original, prefix: NewHarmonyMethod(patchName));
        }

        /// <summary>
        /// Prefers a parameterless overload, then falls back to any method of that name; unlike
        /// PatchPrefix it skips a missing target without logging.
        /// </summary>
        private static void PatchPostfix(Type type, string methodName, string patchName)
        {
            if (type == null)
            {
                return;
            }
            MethodInfo original = FindMethod(type, methodName, Type.EmptyTypes) ?? FindMethod(type, methodName, null);
            if (original == null)
            {
                return;
            }
            Harmony.Patch(original, postfix: NewHarmonyMethod(patchName));
        }

        /// <summary>
        /// Returns the first method with the given name and parameter count; since GetMethods does
        /// not guarantee any order, two overloads with the same count are not distinguished.
        /// </summary>
        private static MethodInfo FindMethodByParameterCount(Type type, string name, int parameterCount)
        {
            if (type == null)
            {
                return null;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo[] methods = type.GetMethods(flags);
            foreach (MethodInfo method in methods)
            {
                if (method.Name == name && method.GetParameters().Length == parameterCount)
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches a method by name and exact parameter types, searching instance and static
        /// members of any visibility; with args null the first name match is returned.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, Type[] args)
        {
            if (type == null)
            {
                return null;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo[] methods = type.GetMethods(flags);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != name)
                {
                    continue;
                }
                if (args == null)
                {
                    return method;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != args.Length)
                {
                    continue;
                }
                bool same = true;
                for (int j = 0; j < parameters.Length; j++)
                {
                    if (parameters[j].ParameterType != args[j])
                    {
                        same = false;
                        break;
                    }
                }
                if (same)
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects instance Hurt methods whose first parameter is int; the Contains check keeps
        /// the list free of duplicates. An empty list is returned for a null type.
        /// </summary>
        private static List<MethodInfo> FindHurtMethods(Type type)
        {
            List<MethodInfo> methods = new List<MethodInfo>();
            if (type == null)
            {
                return methods;
            }
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo[] candidates = type.GetMethods(flags);
            foreach (MethodInfo method in candidates)
            {
                if (method.Name != "Hurt")
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0 || parameters[0].ParameterType != typeof(int))
                {
                    continue;
                }
                if (!methods.Contains(method))
                {
                    methods.Add(method);
                }
            }
            return methods;
        }

        /// <summary>
        /// Polls registration once per second for at most 240 attempts, about four minutes; it
        /// stops early as soon as any caller, including the run-start postfixes, has set
        /// IsRegistered.
        /// </summary>
        private IEnumerator RegistrationRetry()
        {
            int attempts = 0;
            while (!IsRegistered && attempts < 240)
            {
                attempts++;
                TryRegisterItem();
                yield return new WaitForSeconds(1f);
            }
            if (!IsRegistered)
            {
                Log.LogError("Could not register the totem after waiting for the game's item catalog. See BepInEx log for details.");
            }
        }

        private static void RunStartStatsPostfix()
        {
            TryRegisterItem();
        }

        /// <summary>
        /// Clearing both the injection flag and the remembered ShopManager ID makes the next
        /// populate call inject again, even when the same ShopManager object is reused.
        /// </summary>
        private static void ShopInitializePostfix()
        {
            TotemInjectedThisShop = false;
            LastShopManagerId = int.MinValue;
            ForceFixedTotemPrice("ShopManager.ShopInitialize");
        }

        private static void ShopLevelPostfix()
        {
            ForceFixedTotemPrice("ShopManager.SetShopLevel");
        }

        /// <summary>
        /// Loads every optional asset once at startup; each missing or undecodable file leaves its
        /// static null and logs, and later code checks those nulls. The effect mesh and material
        /// are also built here so the first activation does not have to create them.
        /// </summary>
        private static void LoadVisualAssets()
        {
            string iconPath = Path.Combine(PluginDirectory, "totem_of_undying.png");
            if (File.Exists(iconPath))
            {
                TotemTexture = LoadPng(iconPath);
                if (TotemTexture != null)
                {
                    // Point filtering samples the nearest texel without blending, and Clamp stops
                    // edge texels from wrapping; CreateTotemMaterial sets the same modes again.
                    TotemTexture.filterMode = FilterMode.Point;
                    TotemTexture.wrapMode = TextureWrapMode.Clamp;
                    // The sprite covers the whole texture with a centered pivot at 100 pixels per
                    // unit and is used for both the ItemAttributes icon and the ItemEquippable
                    // icon.
                    TotemIcon = Sprite.Create(TotemTexture, new Rect(0f, 0f, TotemTexture.width, TotemTexture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            else
            {
                Log.LogWarning("totem_of_undying.png was not found next to the plugin DLL.");
            }

            ActivationSoundClip = LoadPcmWav(Path.Combine(PluginDirectory, "totem_activation.wav"));
            if (ActivationSoundClip != null)
            {
                Log.LogInfo("Totem activation sound loaded: " + ActivationSoundClip.length.ToString("F2", CultureInfo.InvariantCulture) + "s.");
            }
            else
            {
                Log.LogWarning("totem_activation.wav was not found or could not be decoded; the totem will activate silently.");
            }

            EffectClip = TotemEffectClip.Load(Path.Combine(PluginDirectory, "totem_effect.csv"), Log);
            EffectVideoPath = Path.Combine(PluginDirectory, "effect_video.mp4");
            if (File.Exists(EffectVideoPath))
            {
                Log.LogInfo("Original particle MP4 found. Playback will use Unity VideoPlayer directly (no PNG sequence or atlas).");
            }
            else
            {
                Log.LogError("effect_video.mp4 is missing next to the plugin DLL. The activation effect cannot play.");
            }

            EffectQuad = CreateEffectQuad();
            EffectMaterial = CreateEffectMaterial();
        }

        /// <summary>
        /// Decodes a PNG into a new texture; UnityEngine.ImageConversion.LoadImage is called by
        /// reflection so no compile-time reference to that module is needed, and it resizes the 2
        /// by 2 placeholder to the PNG's size. Any failure logs a warning and returns null.
        /// </summary>
        private static Texture2D LoadPng(string path)
        {
            try
            {
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Type imageConversion = FindGameType("UnityEngine.ImageConversion");
                if (imageConversion == null)
                {
                    imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", false);
                }

                MethodInfo loader = imageConversion == null ? null : imageConversion.GetMethod(
                    "LoadImage",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]) },
                    null);
                if (loader == null)
                {
                    throw new MissingMethodException("UnityEngine.ImageConversion.LoadImage was not found.");
                }

                object result = loader.Invoke(null, new object[] { texture, File.ReadAllBytes(path) });
                // Only an explicit false counts as rejection; a non-bool result is treated as
                // success.
                if (result is bool && !(bool)result)
                {
                    throw new InvalidDataException("Unity rejected the totem PNG texture.");
                }
                return texture;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not load totem PNG: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Decodes a 16-bit PCM RIFF/WAVE file by hand into an AudioClip. Worked example: 2
        /// channels at 44100 Hz with a 176400-byte data chunk give 88200 samples, 44100 frames, and
        /// a 1-second clip. Missing files return null silently; malformed or unsupported ones log a
        /// warning and return null.
        /// </summary>
        private static AudioClip LoadPcmWav(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] bytes = File.ReadAllBytes(path);
                // A 44-byte minimum covers the canonical RIFF header plus fmt and data chunk
                // headers; the RIFF and WAVE tags sit at offsets 0 and 8.
                if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                {
                    throw new InvalidDataException("Not a RIFF/WAVE file.");
                }

                ushort format = 0;
                ushort channels = 0;
                ushort bitsPerSample = 0;
                int sampleRate = 0;
                int dataOffset = -1;
                int dataLength = 0;

                int offset = 12;
                // Walks chunks starting after the 12-byte RIFF header; unknown chunks such as LIST
                // are skipped, and a later fmt or data chunk overwrites values from an earlier
                // one.
                while (offset + 8 <= bytes.Length)
                {
                    string chunkId = Encoding.ASCII.GetString(bytes, offset, 4);
                    int chunkLength = BitConverter.ToInt32(bytes, offset + 4);
                    int payloadOffset = offset + 8;
                    if (chunkLength < 0 || payloadOffset + chunkLength > bytes.Length)
                    {
                        throw new InvalidDataException("Invalid WAV chunk length.");
                    }

                    if (chunkId == "fmt " && chunkLength >= 16)
                    {
                        format = BitConverter.ToUInt16(bytes, payloadOffset);
                        channels = BitConverter.ToUInt16(bytes, payloadOffset + 2);
                        sampleRate = BitConverter.ToInt32(bytes, payloadOffset + 4);
                        // In the fmt payload the format tag is at 0, channel count at 2, sample
                        // rate at 4 and bits per sample at 14, per the standard WAVE layout.
                        bitsPerSample = BitConverter.ToUInt16(bytes, payloadOffset + 14);
                    }
                    else if (chunkId == "data")
                    {
                        dataOffset = payloadOffset;
                        dataLength = chunkLength;
                    }

                    // Chunks are padded to an even length, so an odd chunkLength skips one extra
                    // pad byte; a 17-byte chunk advances 8 + 17 + 1 = 26 bytes.
                    offset = payloadOffset + chunkLength + (chunkLength & 1);
                }

                // Only format 1 (uncompressed PCM) at 16 bits, with at least one channel, a rate
                // of 8000 Hz or more and at least one sample of data, is accepted.
                if (format != 1 || bitsPerSample != 16 || channels < 1 || sampleRate < 8000 || dataOffset < 0 || dataLength < 2)
                {
                    throw new NotSupportedException("Expected PCM 16-bit WAV with valid channels/sample rate.");
                }

                // Integer division drops a trailing odd byte; each signed 16-bit sample divided by
                // 32768 lands in [-1, 1), so -32768 becomes exactly -1.
                int sampleCount = dataLength / 2;
                float[] samples = new float[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    samples[i] = BitConverter.ToInt16(bytes, dataOffset + i * 2) / 32768f;
                }

                // Samples stay interleaved, which is the layout SetData expects; a partial
                // trailing frame is dropped by the division.
                int frameCount = sampleCount / channels;
                AudioClip clip = AudioClip.Create("TotemActivationSound", frameCount, channels, sampleRate, false);
                if (clip == null || !clip.SetData(samples, 0))
                {
                    throw new InvalidOperationException("Unity could not upload WAV samples to AudioClip.");
                }
                return clip;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not load totem activation WAV: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds and registers the item at most once; returns true immediately when already
        /// registered and false, without throwing, while the catalog or a donor prefab is not
        /// ready. On success it publishes RegisteredItem, RegisteredPrefab and IsRegistered
        /// together and clamps the price.
        /// </summary>
        private static bool TryRegisterItem()
        {
            if (IsRegistered)
            {
                return true;
            }

            GameObject holder = null;
            UnityEngine.Object itemCloneObject = null;
            object value = null;
            try
            {
                Type statsType = FindGameType("StatsManager");
                object stats = GetStaticMember(statsType, "instance");
                // An empty or missing itemDictionary means the game has not loaded its items yet;
                // returning false lets the retry coroutine or a later postfix try again.
                IDictionary dictionary = GetMember(stats, "itemDictionary") as IDictionary;
                if (dictionary == null || dictionary.Count == 0)
                {
                    return false;
                }

                object template = FindTemplateItem(dictionary);
                if (template == null)
                {
                    Log.LogDebug("No vanilla shop item template is available yet.");
                    return false;
                }

                object prefabHolder = GetMember(template, "prefab");
                GameObject templatePrefab = GetMember(prefabHolder, "Prefab") as GameObject;
                if (templatePrefab == null)
                {
                    Log.LogWarning("A vanilla item was found, but its prefab reference is not ready yet.");
                    return false;
                }

                // Keep the original donor prefab untouched and park the clone under an
                // inactive holder that survives scene loads. Inherited colliders are
                // disabled inside that runtime instance.
                holder = new GameObject("Fan_Totem_Prefab_Holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                GameObject clone = UnityEngine.Object.Instantiate(templatePrefab, holder.transform, false);
                clone.name = ItemAssetName;
                // SetActive(true) sets only the clone's own flag; while the holder is inactive the
                // clone stays inactive in the hierarchy, so its behaviours do not wake up, and
                // copies made from it carry an active flag of their own.
                clone.SetActive(true);
                // DestroyImmediate is used inside because the clone never becomes active here, and
                // the stripped components must be gone before PrepareDonor inspects the hierarchy.
                StripTemplateScripts(clone);
                // Must run before ApplyTotemModel: PrepareDonor disables every collider in the
                // hierarchy, so the new grab collider would be disabled too if it already existed.
                int grabColliderLayer = PrepareDonor(clone);

                // Instantiate copies the template Item asset, so changes below do not affect the
                // vanilla item in the catalog.
                itemCloneObject = UnityEngine.Object.Instantiate(template as UnityEngine.Object);
                if (itemCloneObject == null)
                {
                    throw new InvalidOperationException("Could not clone the template Item ScriptableObject.");
                }

                object item = itemCloneObject;
                itemCloneObject.name = ItemAssetName;

                // Configure through reflection to work across REPOLib/game API updates.
                SetMember(item, "itemName", DisplayName);
                SetMember(item, "itemNameLocalized", null);
                SetMember(item, "description", "A single-use totem that saves you from lethal damage and grants 5 seconds of invulnerability.");
                SetMember(item, "disabled", false);
                SetMember(item, "maxAmount", 99);
                // A single copy per shop matches the "shop cap is 1" log line below; maxAmount
                // allows up to 99 to be owned.
                SetMember(item, "maxAmountInShop", 1);
                SetMember(item, "minPlayerCount", 1);
                SetMember(item, "maxPurchase", false);
                SetMember(item, "physicalItem", true);
                // CopyMember writes only non-null values, so a field the template leaves null
                // keeps the clone's value.
                CopyMember(template, item, "status");
                CopyMember(template, item, "itemType");
                CopyMember(template, item, "itemSecretShopType");
                CopyMember(template, item, "emojiIcon");
                CopyMember(template, item, "itemVolume");
                CopyMember(template, item, "colorPreset");

                value = CloneOrCreateValue(template);
                if (value != null)
                {
                    // Force a fixed $10,000 result; equal bounds leave no random range.
                    UnityEngine.Object valueObject = value as UnityEngine.Object;
                    if (valueObject != null)
                    {
                        valueObject.name = "Totem of Immortality_FixedPriceValue";
                    }
                    // With min and max both at ShopPrice any random pick between them yields
                    // ShopPrice, before any game multipliers that PriceGet may apply.
                    SetMember(value, "valueMin", (float)ShopPrice);
                    SetMember(value, "valueMax", (float)ShopPrice);
                    RegisteredValue = value;
                    SetMember(item, "value", value);
                }
                else
                {
                    Log.LogWarning("Could not create the Value object; the cloned template price may remain in effect.");
                }

                Component itemAttributes = GetComponentByName(clone, "ItemAttributes");
                if (itemAttributes == null)
                {
                    throw new InvalidOperationException("The cloned prefab does not contain ItemAttributes.");
                }

                // The prefab's ItemAttributes must point at the cloned Item, since REPOLib
                // receives the ItemAttributes rather than the Item itself.
                SetMember(itemAttributes, "item", item);
                SetMember(itemAttributes, "itemName", DisplayName);
                SetMember(itemAttributes, "promptName", DisplayName);
                SetMember(itemAttributes, "itemAssetName", ItemAssetName);
                if (TotemIcon != null)
                {
                    SetMember(itemAttributes, "icon", TotemIcon);
                }

                Component itemEquippable = GetComponentByName(clone, "ItemEquippable");
                if (itemEquippable != null && TotemIcon != null)
                {
                    SetMember(itemEquippable, "ItemIcon", TotemIcon);
                }

                // Replace the inherited visuals with the totem model and a dedicated
                // grab collider.
                ApplyTotemModel(clone, grabColliderLayer);

                // Every lookup of a carried totem and every price clamp keys off this component,
                // and each spawned copy of the prefab carries it.
                clone.AddComponent<TotemItemMarker>();

                Type itemsType = FindGameType("REPOLib.Modules.Items");
                MethodInfo registerMethod = null;
                if (itemsType != null)
                {
                    MethodInfo[] methods = itemsType.GetMethods(BindingFlags.Public | BindingFlags.Static);
                    foreach (MethodInfo method in methods)
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        // The parameter type is compared by name so the plugin needs no
                        // compile-time reference to the game's ItemAttributes type.
                        if (method.Name == "RegisterItem" && parameters.Length == 1 && parameters[0].ParameterType.Name == "ItemAttributes")
                        {
                            registerMethod = method;
                            break;
                        }
                    }
                }

                if (registerMethod == null)
                {
                    throw new MissingMethodException("REPOLib.Modules.Items.RegisterItem(ItemAttributes) was not found.");
                }

                // A null return from RegisterItem is treated as rejection and ends this attempt
                // with a logged error.
                object registered = registerMethod.Invoke(null, new object[] { itemAttributes });
                if (registered == null)
                {
                    throw new InvalidOperationException("REPOLib rejected the custom item prefab.");
                }

                // The statics are published only after REPOLib accepts the item;
                // ForceFixedTotemPrice does nothing until IsRegistered is true, so it is called
                // after setting it.
                RegisteredItem = item;
                RegisteredPrefab = clone;
                IsRegistered = true;
                ForceFixedTotemPrice("initial REPOLib registration");
                Log.LogInfo("Registered Totem of Immortality with REPOLib. Price lock is fixed at exactly $10,000; shop cap is 1.");
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Totem registration failed: " + ex);
                if (!IsRegistered)
                {
                    // A failed attempt destroys what it built, so the retries leave no copies behind.
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                    if (itemCloneObject != null) UnityEngine.Object.Destroy(itemCloneObject);
                    if (value is UnityEngine.Object) UnityEngine.Object.Destroy((UnityEngine.Object)value);
                }
                return false;
            }
        }

        /// <summary>
        /// Chooses the donor item: names are tried in the preferred order as case-insensitive
        /// substrings, and an entry qualifies only when prefab.Prefab is a GameObject. Example: a
        /// ready "Item Rubber Duck" wins even if a tracker comes first in the dictionary. Otherwise
        /// the first entry with a ready prefab is used, or null.
        /// </summary>
        private static object FindTemplateItem(IDictionary dictionary)
        {
            string[] preferred = { "Item Rubber Duck", "Item Walkie Talkie", "Item Valuable Tracker", "Item Extraction Tracker", "Item Tracker" };
            foreach (string name in preferred)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    object candidate = entry.Value;
                    if (candidate == null || ((UnityEngine.Object)candidate).name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    object holder = GetMember(candidate, "prefab");
                    if (GetMember(holder, "Prefab") is GameObject)
                    {
                        return candidate;
                    }
                }
            }
            foreach (DictionaryEntry entry in dictionary)
            {
                object candidate = entry.Value;
                object holder = GetMember(candidate, "prefab");
                if (candidate != null && GetMember(holder, "Prefab") is GameObject)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the template's Value object when it is a Unity object; otherwise creates a fresh
        /// instance of the game's Value type, or returns null when that type cannot be found.
        /// </summary>
        private static object CloneOrCreateValue(object templateItem)
        {
            object sourceValue = GetMember(templateItem, "value");
            if (sourceValue is UnityEngine.Object)
            {
                return UnityEngine.Object.Instantiate((UnityEngine.Object)sourceValue);
            }

            Type valueType = FindGameType("Value");
            if (valueType == null)
            {
                return null;
            }
            return ScriptableObject.CreateInstance(valueType);
        }

        /// <summary>
        /// Removes item-specific behaviours, found by type name, from the donor clone so its old
        /// behaviour does not run on the totem; a BatteryVisualLogic sitting on the root itself is
        /// kept, elsewhere it is removed. Unknown type names are skipped, and all lights are
        /// switched off.
        /// </summary>
        private static void StripTemplateScripts(GameObject root)
        {
            string[] removeNames = {
                "ItemTracker", "ItemWalkieTalkie", "ItemRubberDuck", "ItemBattery", "ItemLight",
                "ItemHealthPack", "ItemDrone", "ItemOrb", "BatteryVisualLogic"
            };

            foreach (string name in removeNames)
            {
                Type type = FindGameType(name);
                if (type == null)
                {
                    continue;
                }
                Component[] components = root.GetComponentsInChildren(type, true);
                foreach (Component component in components)
                {
                    if (component != null && (component.gameObject != root || name != "BatteryVisualLogic"))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                }
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                light.enabled = false;
            }
        }

        /// <summary>
        /// Keeps the donor's grabbing, network and inventory components, switches off its
        /// colliders, melee and hurt behaviours, lights and audio, and sets light rigidbody values.
        /// Returns the layer the new grab collider should use; missing components are logged, and a
        /// missing Rigidbody is added to the root.
        /// </summary>
        private static int PrepareDonor(GameObject root)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }

            // Do not strip the donor's native physics/network scripts.
            Component physGrab = GetComponentByName(root, "PhysGrabObject");
            Component itemAttributes = GetComponentByName(root, "ItemAttributes");
            Component photonView = GetComponentByName(root, "Photon.Pun.PhotonView");
            Component equippable = GetComponentByName(root, "ItemEquippable");
            Rigidbody body = root.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = root.GetComponentInChildren<Rigidbody>(true);
            }
            if (body == null)
            {
                Log.LogWarning("The vanilla donor has no Rigidbody; adding a root Rigidbody as a fallback.");
                body = root.AddComponent<Rigidbody>();
            }

            if (physGrab == null)
            {
                Log.LogWarning("Donor hierarchy has no PhysGrabObject component; native grabbing may not be available.");
            }
            if (itemAttributes == null)
            {
                Log.LogWarning("Donor hierarchy has no ItemAttributes component.");
            }
            if (photonView == null)
            {
                Log.LogWarning("Donor hierarchy has no PhotonView component; network synchronization may not be available.");
            }
            if (equippable == null)
            {
                Log.LogWarning("Donor hierarchy has no ItemEquippable component; inventory equip support may not be available.");
            }

            // The dedicated grab trigger must use the game's PhysGrabObject layer.
            int grabColliderLayer = root.layer;
            Type physCollider = FindGameType("PhysGrabObjectCollider");
            Collider[] originalColliders = root.GetComponentsInChildren<Collider>(true);
            int totalOriginalColliders = 0;
            int originalTriggers = 0;
            if (physCollider != null)
            {
                foreach (Collider candidate in originalColliders)
                {
                    if (candidate != null && candidate.GetComponent(physCollider) != null)
                    {
                        grabColliderLayer = candidate.gameObject.layer;
                        break;
                    }
                }
            }
            // Both "no grab collider found" and "found on the root's layer" reach this branch, and
            // then a layer named PhysGrabObject, when defined, is used instead.
            if (grabColliderLayer == root.layer)
            {
                int physGrabLayer = LayerMask.NameToLayer("PhysGrabObject");
                if (physGrabLayer >= 0)
                {
                    grabColliderLayer = physGrabLayer;
                }
            }

            // Disable, rather than destroy, the donor's colliders so the native
            // PhysGrabObject hierarchy stays intact.
            foreach (Collider collider in originalColliders)
            {
                if (collider == null)
                {
                    continue;
                }
                totalOriginalColliders++;
                if (collider.isTrigger)
                {
                    originalTriggers++;
                }
                collider.enabled = false;
            }

            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }
                string name = behaviour.GetType().Name;
                // HurtCollider and ItemMelee behaviours are disabled so the totem cannot deal
                // damage through the donor's melee logic.
                if (name == "HurtCollider" || name.StartsWith("ItemMelee", StringComparison.Ordinal))
                {
                    behaviour.enabled = false;
                }
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                if (light != null)
                {
                    light.enabled = false;
                }
            }

            AudioSource[] audioSources = root.GetComponentsInChildren<AudioSource>(true);
            foreach (AudioSource audioSource in audioSources)
            {
                if (audioSource != null)
                {
                    audioSource.enabled = false;
                }
            }

            // Mass and damping values are applied again in ApplyTotemModel. SetMember returns
            // false silently when this Unity version's Rigidbody lacks one of the named
            // properties.
            body.mass = 0.35f;
            body.useGravity = true;
            body.isKinematic = false;
            SetMember(body, "maxLinearVelocity", 5f);
            SetMember(body, "maxAngularVelocity", 8f);
            SetMember(body, "linearDamping", 0.9f);
            SetMember(body, "angularDamping", 2.5f);

            Log.LogInfo("Prepared original vanilla donor '" + root.name + "': PhysGrabObject=" + (physGrab != null) +
                ", ItemEquippable=" + (equippable != null) + ", PhotonView=" + (photonView != null) +
                ", Rigidbody=" + (body != null) + ", disabled old colliders=" + totalOriginalColliders +
                " (solid=" + (totalOriginalColliders - originalTriggers) + ", trigger=" + originalTriggers + "), grab layer=" + grabColliderLayer + ".");
            return grabColliderLayer;
        }

        /// <summary>
        /// Replaces the donor's look with the OBJ model and adds one box collider sized to it on
        /// the rigidbody's object. When totem.obj is missing it returns before touching any
        /// renderer, so the donor's visuals stay.
        /// </summary>
        private static void ApplyTotemModel(GameObject root, int grabColliderLayer)
        {
            string objPath = Path.Combine(PluginDirectory, "totem.obj");
            if (!File.Exists(objPath))
            {
                Log.LogWarning("totem.obj was not found. The cloned vanilla item's appearance will be used as a fallback.");
                return;
            }

            ObjLoader.Result result = ObjLoader.Load(objPath, VisualHeight);

            // Hide inherited donor visuals.
            Renderer[] oldRenderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer oldRenderer in oldRenderers)
            {
                if (oldRenderer != null)
                {
                    oldRenderer.enabled = false;
                }
            }

            GameObject visual = new GameObject("Totem_Model");
            // The model uses the root's layer for rendering; only the grab bounds use the grab
            // layer.
            visual.layer = root.layer;
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            MeshFilter filter = visual.AddComponent<MeshFilter>();
            filter.sharedMesh = result.Mesh;

            MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = CreateTotemMaterial();

            Rigidbody body = root.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = root.GetComponentInChildren<Rigidbody>(true);
            }
            // The collider goes under the rigidbody's object so Unity attaches it to that body;
            // without a body it sits under the root.
            Transform physicsRoot = body != null ? body.transform : root.transform;

            // Authoritative totem-only grab collider. Do not copy the donor's first
            // collider, whose size and rotation belong to the donor model.
            GameObject grabBounds = new GameObject("Totem Grab Bounds");
            grabBounds.layer = grabColliderLayer;
            // Assigning an undefined tag throws a UnityException, which is caught so the rest of
            // the setup continues.
            try { grabBounds.tag = "Phys Grab Object"; }
            catch (Exception ex) { Log.LogWarning("Could not apply Phys Grab Object tag: " + ex.Message); }
            grabBounds.transform.SetParent(physicsRoot, false);
            // Put the PhysGrab trigger along the OBJ's model-space axis.
            grabBounds.transform.position = root.transform.TransformPoint(new Vector3(0f, result.Size.y * 0.5f, 0f));
            grabBounds.transform.rotation = root.transform.rotation;
            grabBounds.transform.localScale = Vector3.one;

            Vector3 rootLossyScale = root.transform.lossyScale;
            Vector3 physicsLossyScale = physicsRoot.lossyScale;
            // Size is padded by 4% and floored at 0.08 per axis in world units. Example: Size
            // (0.2, 0.48, 0.05) at root scale 1 gives (0.208, 0.4992, 0.08).
            Vector3 worldGrabSize = new Vector3(
                Mathf.Max(0.08f, result.Size.x * 1.04f * Mathf.Abs(rootLossyScale.x)),
                Mathf.Max(0.08f, result.Size.y * 1.04f * Mathf.Abs(rootLossyScale.y)),
                Mathf.Max(0.08f, result.Size.z * 1.04f * Mathf.Abs(rootLossyScale.z)));
            BoxCollider grabCollider = grabBounds.AddComponent<BoxCollider>();
            grabCollider.enabled = true;
            // The box is solid rather than a trigger, so it gives world collision as well as a
            // grab target.
            grabCollider.isTrigger = false;
            grabCollider.center = Vector3.zero;
            // World size is divided by the parent's lossy scale because the child has local scale
            // 1; with a physics root at scale 2 the example becomes (0.104, 0.2496, 0.04). The
            // 0.0001 floor avoids dividing by zero.
            grabCollider.size = new Vector3(
                worldGrabSize.x / Mathf.Max(0.0001f, Mathf.Abs(physicsLossyScale.x)),
                worldGrabSize.y / Mathf.Max(0.0001f, Mathf.Abs(physicsLossyScale.y)),
                worldGrabSize.z / Mathf.Max(0.0001f, Mathf.Abs(physicsLossyScale.z)));

            Type physCollider = FindGameType("PhysGrabObjectCollider");
            if (physCollider != null)
            {
                Component nativeCollider = grabBounds.AddComponent(physCollider);
                if (nativeCollider != null)
                {
                    // This is the totem's primary PhysGrabObjectCollider. Give it a
                    // stable ID within its own PhysGrabObject.
                    SetMember(nativeCollider, "colliderID", 0);
                    Behaviour behaviour = nativeCollider as Behaviour;
                    if (behaviour != null)
                    {
                        behaviour.enabled = true;
                    }
                    Log.LogInfo("Created native PhysGrabObjectCollider on Totem Grab Bounds.");
                }
                else
                {
                    Log.LogWarning("Unity did not create PhysGrabObjectCollider; the totem will retain world collision but native grabbing may fail.");
                }
            }
            else
            {
                Log.LogWarning("PhysGrabObjectCollider type was not found. A correctly sized physical BoxCollider was created, but native grabbing may fail.");
            }

            // Restore a valid physical item body.
            if (body != null)
            {
                // Restates the body values from PrepareDonor after the model and collider have
                // been added, leaving the body dynamic and under gravity.
                body.mass = 0.35f;
                body.useGravity = true;
                body.isKinematic = false;
            }
            else
            {
                Log.LogError("Totem donor still has no Rigidbody after preparation.");
            }

            Log.LogInfo("Totem visual/physics applied. OBJ bounds=" + result.Size + "; world collider=" + grabCollider.size +
                "; layer=" + grabColliderLayer + "; inherited colliders disabled.");
        }

        /// <summary>
        /// Builds the model material with Standard, or Unlit/Texture as a fallback; null is
        /// returned when neither shader exists, leaving the renderer without a material. Glossiness
        /// and metallic are zeroed for a matte surface, and culling is turned off so faces also
        /// draw from behind.
        /// </summary>
        private static Material CreateTotemMaterial()
        {
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                Log.LogWarning("No suitable item shader was found; the totem model will be untextured.");
                return null;
            }

            Material material = new Material(shader);
            if (TotemTexture != null)
            {
                TotemTexture.filterMode = FilterMode.Point;
                TotemTexture.wrapMode = TextureWrapMode.Clamp;
                material.mainTexture = TotemTexture;
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0f);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }
            if (material.HasProperty("_Cull"))
            {
                material.SetFloat("_Cull", (float)CullMode.Off);
            }
            material.doubleSidedGI = true;
            return material;
        }

        // Harmony prefix: __0 is the damage in all overloads we target. Returning false
        // cancels only this hit when a carried totem is consumed.
        private static bool HurtPrefix(object __instance, int __0)
        {
            // Order matters: non-local players pass through untouched; inside the invulnerability
            // window every hit is cancelled; zero or negative damage passes. Then a hit passes
            // when godMode is on, the game's invincibleTimer is running, health is unreadable (-1)
            // or health exceeds damage. Example: health 30, damage 25 passes through; health 25,
            // damage 25 reaches activation.
            try
            {
                object avatar = GetMember(__instance, "playerAvatar");
                if (!IsLocalAvatar(avatar))
                {
                    return true;
                }

                if (Time.unscaledTime < InvincibleUntil)
                {
                    return false;
                }

                int damage = __0;
                if (damage <= 0)
                {
                    return true;
                }

                bool godMode = ToBool(GetMember(__instance, "godMode"), false);
                float invincibleTimer = ToFloat(GetMember(__instance, "invincibleTimer"), 0f);
                int health = ToInt(GetMember(__instance, "health"), -1);
                if (godMode || invincibleTimer > 0f || health < 0 || health > damage)
                {
                    return true;
                }

                // Returning false skips the original Hurt, so the lethal hit is never applied when
                // a totem is consumed; without a totem the original runs.
                if (TryActivateTotem(__instance, avatar, "PlayerHealth.Hurt"))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Lethal-hit hook failed; allowing the original damage path: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Fallback for deaths reached without a lethal Hurt being caught; cancels Death during the
        /// window or when a totem activates, otherwise lets it run. Any exception lets the death
        /// proceed.
        /// </summary>
        private static bool HealthDeathPrefix(object __instance)
        {
            try
            {
                object avatar = GetMember(__instance, "playerAvatar");
                if (!IsLocalAvatar(avatar))
                {
                    return true;
                }

                if (Time.unscaledTime < InvincibleUntil)
                {
                    return false;
                }
                return !TryActivateTotem(__instance, avatar, "PlayerHealth.Death");
            }
            catch (Exception ex)
            {
                Log.LogWarning("PlayerHealth.Death fallback failed: " + ex);
                return true;
            }
        }

        /// <summary>
        /// Second fallback on the avatar's own death path; the PlayerHealth comes from the avatar's
        /// playerHealth member, or from a component in its hierarchy, before activation is
        /// attempted.
        /// </summary>
        private static bool PlayerDeathPrefix(object __instance)
        {
            try
            {
                object avatar = __instance;
                if (!IsLocalAvatar(avatar))
                {
                    return true;
                }

                if (Time.unscaledTime < InvincibleUntil)
                {
                    return false;
                }

                object healthObject = GetMember(avatar, "playerHealth");
                if (healthObject == null && avatar is Component component)
                {
                    healthObject = GetComponentByName(component.gameObject, "PlayerHealth");
                }
                if (healthObject == null)
                {
                    Log.LogError("PlayerDeath fallback found the local avatar but could not resolve its PlayerHealth component.");
                    return true;
                }
                return !TryActivateTotem(healthObject, avatar, "PlayerAvatar.PlayerDeath");
            }
            catch (Exception ex)
            {
                Log.LogWarning("PlayerAvatar.PlayerDeath fallback failed: " + ex);
                return true;
            }
        }

        /// <summary>
        /// An avatar counts as local when it shares a GameObject with PlayerAvatar.instance or when
        /// its isLocalPlayer member reads true; null or unreadable values count as not local.
        /// </summary>
        private static bool IsLocalAvatar(object avatar)
        {
            if (avatar == null)
            {
                return false;
            }

            object localAvatar = GetStaticMember(FindGameType("PlayerAvatar"), "instance");
            if (SameUnityObject(avatar, localAvatar))
            {
                return true;
            }

            return ToBool(GetMember(avatar, "isLocalPlayer"), false);
        }

        /// <summary>
        /// Compares two objects by the GameObject they belong to, so two different components on
        /// the same GameObject count as the same; non-Unity objects match only by reference.
        /// </summary>
        private static bool SameUnityObject(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            if (left == right)
            {
                return true;
            }

            GameObject leftGameObject = left as GameObject;
            Component leftComponent = left as Component;
            if (leftGameObject == null && leftComponent != null)
            {
                leftGameObject = leftComponent.gameObject;
            }

            GameObject rightGameObject = right as GameObject;
            Component rightComponent = right as Component;
            if (rightGameObject == null && rightComponent != null)
            {
                rightGameObject = rightComponent.gameObject;
            }

            return leftGameObject != null && rightGameObject != null && leftGameObject == rightGameObject;
        }

        /// <summary>
        /// Returns true when the caller should cancel the original damage or death. Inside the
        /// window it returns true without consuming anything. InvincibleUntil is set before health
        /// is written so a hit raised during the sync is already cancelled, and it is reset on
        /// failure so nothing is spent. The totem is consumed only after health is restored; sound
        /// and effect follow.
        /// </summary>
        private static bool TryActivateTotem(object healthObject, object avatar, string trigger)
        {
            if (!IsLocalAvatar(avatar))
            {
                return false;
            }

            if (Time.unscaledTime < InvincibleUntil)
            {
                return true;
            }

            if (healthObject == null)
            {
                healthObject = GetMember(avatar, "playerHealth");
            }
            if (healthObject == null)
            {
                Log.LogError("Cannot activate the totem from " + trigger + ": PlayerHealth is unavailable.");
                return false;
            }

            // Local inventory slots are checked first, then every marker in the scene for being
            // held, carried or referenced by the avatar.
            TotemItemMarker carried = FindCarriedTotem(avatar);
            if (carried == null)
            {
                if (!MissingTotemLogged)
                {
                    MissingTotemLogged = true;
                    Log.LogWarning("A lethal/death path was reached, but no TotemItemMarker was found in the local Inventory.GetAllSpots() or in the player's hands.");
                }
                return false;
            }

            InvincibleUntil = Time.unscaledTime + InvulnerabilitySeconds;
            if (!SetHealthAndSync(healthObject, 1))
            {
                InvincibleUntil = 0f;
                Log.LogError("Totem was found, but PlayerHealth.health could not be restored; the totem was not consumed.");
                return false;
            }

            ConsumeTotem(carried);
            SpawnActivationEffect(avatar);
            PlayActivationSound(avatar);
            MissingTotemLogged = false;
            Log.LogInfo("TOTEM ACTIVATED from " + trigger + ": lethal hit cancelled, health restored to 1, 5-second invulnerability started, and activation effect requested.");
            return true;
        }

        /// <summary>
        /// Plays the clip once on a temporary object at the avatar's position; spatialBlend 0 makes
        /// it 2D, so it is heard at full volume regardless of that position. The object is
        /// destroyed 0.25 seconds after the clip ends.
        /// </summary>
        private static void PlayActivationSound(object avatar)
        {
            if (ActivationSoundClip == null)
            {
                return;
            }
            try
            {
                Transform avatarTransform = ResolveAvatarTransform(avatar);
                Vector3 position = avatarTransform != null ? avatarTransform.position : Vector3.zero;
                GameObject soundObject = new GameObject("Totem_Activation_Sound");
                soundObject.transform.position = position;
                AudioSource source = soundObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 0f;
                source.volume = 1f;
                source.pitch = 1f;
                source.clip = ActivationSoundClip;
                source.Play();
                UnityEngine.Object.Destroy(soundObject, ActivationSoundClip.length + 0.25f);
                Log.LogInfo("Totem activation sound played at the moment the totem was consumed.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not play the totem activation sound: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first unconsumed marker found in a local inventory slot, then the first
        /// unconsumed scene marker, inactive ones included, that the game's inventory predicate
        /// claims or that IsCarriedBy links to the avatar; null when none qualifies.
        /// </summary>
        private static TotemItemMarker FindCarriedTotem(object avatar)
        {
            TotemItemMarker fromInventory = FindTotemInLocalInventory();
            if (fromInventory != null && !fromInventory.Consumed)
            {
                return fromInventory;
            }

            UnityEngine.Object[] markers = UnityEngine.Object.FindObjectsOfType(typeof(TotemItemMarker), true);
            for (int i = 0; i < markers.Length; i++)
            {
                TotemItemMarker marker = markers[i] as TotemItemMarker;
                if (marker == null || marker.Consumed)
                {
                    continue;
                }
                if (IsMarkedAsInLocalInventory(marker) || IsCarriedBy(marker, avatar))
                {
                    return marker;
                }
            }
            return null;
        }

        /// <summary>
        /// Calls every parameterless bool IsInLocalPlayersInventory method on behaviours in the
        /// marker's subtree and returns true on the first true result; exceptions are logged at
        /// debug level and the scan continues.
        /// </summary>
        private static bool IsMarkedAsInLocalInventory(TotemItemMarker marker)
        {
            if (marker == null)
            {
                return false;
            }

            // Ask each component for the game-native IsInLocalPlayersInventory predicate.
            MonoBehaviour[] behaviours = marker.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null)
                {
                    continue;
                }
                try
                {
                    MethodInfo predicate = FindMethod(behaviour.GetType(), "IsInLocalPlayersInventory", Type.EmptyTypes);
                    if (predicate == null || predicate.ReturnType != typeof(bool))
                    {
                        continue;
                    }
                    object value = predicate.Invoke(behaviour, null);
                    if (value is bool && (bool)value)
                    {
                        Log.LogInfo("Game-native IsInLocalPlayersInventory check matched the totem.");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogDebug("Native inventory predicate was unavailable on " + behaviour.GetType().Name + ": " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the Inventory singleton's spots through GetAllSpots, or the inventorySpots member
        /// when that yields no enumerable, and checks each spot's CurrentItem or currentItem.
        /// slotIndex is 1-based in the log, so the first slot is reported as 1.
        /// </summary>
        private static TotemItemMarker FindTotemInLocalInventory()
        {
            Type inventoryType = FindGameType("Inventory");
            object inventory = GetStaticMember(inventoryType, "instance");
            if (inventory == null)
            {
                if (!InventoryProbeLogged)
                {
                    InventoryProbeLogged = true;
                    Log.LogWarning("Inventory.instance is not available while checking for the totem.");
                }
                return null;
            }

            object spotsObject = null;
            try
            {
                MethodInfo getAllSpots = FindMethod(inventory.GetType(), "GetAllSpots", Type.EmptyTypes);
                if (getAllSpots != null)
                {
                    spotsObject = getAllSpots.Invoke(inventory, null);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Inventory.GetAllSpots failed: " + ex.Message);
            }

            IEnumerable spots = spotsObject as IEnumerable;
            if (spots == null)
            {
                spots = GetMember(inventory, "inventorySpots") as IEnumerable;
            }
            if (spots == null)
            {
                if (!InventoryProbeLogged)
                {
                    InventoryProbeLogged = true;
                    Log.LogWarning("Inventory was found, but neither GetAllSpots() nor inventorySpots returned a list.");
                }
                return null;
            }

            int slotIndex = 0;
            foreach (object spot in spots)
            {
                slotIndex++;
                if (spot == null)
                {
                    continue;
                }
                object current = GetMember(spot, "CurrentItem") ?? GetMember(spot, "currentItem");
                if (current == null)
                {
                    continue;
                }
                TotemItemMarker marker = FindMarkerForInventoryItem(current);
                if (marker != null && !marker.Consumed)
                {
                    Log.LogInfo("Found Totem of Immortality in local inventory slot " + slotIndex + ".");
                    return marker;
                }
            }
            if (!InventoryProbeLogged)
            {
                InventoryProbeLogged = true;
                Log.LogInfo("Local inventory scan completed: " + slotIndex + " slots inspected; no totem currently stored.");
            }
            return null;
        }

        /// <summary>
        /// Accepts a GameObject or a Component, walks up through the parents looking for the
        /// marker, and then searches the children, inactive included.
        /// </summary>
        private static TotemItemMarker FindMarkerForInventoryItem(object currentItem)
        {
            GameObject root = currentItem as GameObject;
            Component component = currentItem as Component;
            if (root == null && component != null)
            {
                root = component.gameObject;
            }
            if (root == null)
            {
                return null;
            }

            Transform current = root.transform;
            while (current != null)
            {
                TotemItemMarker marker = current.GetComponent<TotemItemMarker>();
                if (marker != null)
                {
                    return marker;
                }
                current = current.parent;
            }
            return root.GetComponentInChildren<TotemItemMarker>(true);
        }

        /// <summary>
        /// Three tests in order: the PhysGrabObject's playerGrabbing list names the avatar directly
        /// or through a playerAvatar or avatar member; the marker is inside the avatar's hierarchy;
        /// or a behaviour under the avatar holds a reference to the totem. The last test needs the
        /// avatar as a Component, so a bare GameObject avatar skips it.
        /// </summary>
        private static bool IsCarriedBy(TotemItemMarker marker, object avatar)
        {
            if (marker == null || avatar == null)
            {
                return false;
            }
            Component phys = GetComponentByName(marker.gameObject, "PhysGrabObject");
            if (phys != null)
            {
                object grabbers = GetMember(phys, "playerGrabbing");
                IEnumerable list = grabbers as IEnumerable;
                if (list != null)
                {
                    foreach (object grabber in list)
                    {
                        if (SameUnityObject(grabber, avatar))
                        {
                            return true;
                        }
                        object grabberAvatar = GetMember(grabber, "playerAvatar") ?? GetMember(grabber, "avatar");
                        if (SameUnityObject(grabberAvatar, avatar))
                        {
                            return true;
                        }
                    }
                }
            }

            GameObject avatarGameObject = avatar as GameObject;
            Component avatarComponent = avatar as Component;
            if (avatarGameObject == null && avatarComponent != null)
            {
                avatarGameObject = avatarComponent.gameObject;
            }
            if (avatarGameObject != null && marker.transform.IsChildOf(avatarGameObject.transform))
            {
                return true;
            }
            return SearchHeldReference(avatarComponent, marker.gameObject, 2);
        }

        /// <summary>
        /// Scans every instance field of every behaviour under the avatar whose lower-cased name
        /// contains grab, hold, inventory or item. Example: a field named heldItems holding a list
        /// with a component of the totem matches at nesting depth 1. Depth limits only how deep
        /// nested collections are followed.
        /// </summary>
        private static bool SearchHeldReference(Component component, GameObject target, int depth)
        {
            if (component == null || target == null || depth < 0)
            {
                return false;
            }

            MonoBehaviour[] behaviours = component.GetComponentsInChildren<MonoBehaviour>(true);
            for (int b = 0; b < behaviours.Length; b++)
            {
                MonoBehaviour behaviour = behaviours[b];
                if (behaviour == null)
                {
                    continue;
                }
                FieldInfo[] fields = behaviour.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int f = 0; f < fields.Length; f++)
                {
                    FieldInfo field = fields[f];
                    string name = field.Name.ToLowerInvariant();
                    if (name.IndexOf("grab", StringComparison.Ordinal) < 0 &&
                        name.IndexOf("hold", StringComparison.Ordinal) < 0 &&
                        name.IndexOf("inventory", StringComparison.Ordinal) < 0 &&
                        name.IndexOf("item", StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }
                    object value;
                    try
                    {
                        value = field.GetValue(behaviour);
                    }
                    catch
                    {
                        continue;
                    }
                    if (ReferencesGameObject(value, target, depth))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A GameObject or Component matches when it is the target, a descendant of it, or one of
        /// its ancestors. Strings are excluded because they enumerate as characters; each
        /// collection is cut off after 65 elements, and nesting stops once depth drops below zero.
        /// </summary>
        private static bool ReferencesGameObject(object value, GameObject target, int depth)
        {
            if (value == null || depth < 0)
            {
                return false;
            }
            GameObject gameObject = value as GameObject;
            if (gameObject != null)
            {
                return gameObject == target || gameObject.transform.IsChildOf(target.transform) || target.transform.IsChildOf(gameObject.transform);
            }
            Component component = value as Component;
            if (component != null)
            {
                return component.gameObject == target || component.transform.IsChildOf(target.transform) || target.transform.IsChildOf(component.transform);
            }
            if (value is IEnumerable enumerable && !(value is string))
            {
                int seen = 0;
                foreach (object item in enumerable)
                {
                    if (ReferencesGameObject(item, target, depth - 1))
                    {
                        return true;
                    }
                    seen++;
                    if (seen > 64)
                    {
                        break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Consumed is set first, so every search skips this marker even before the deferred
        /// destroy takes effect. The game's DestroyPhysGrabObject is preferred; when it is missing
        /// or throws, the object is destroyed locally with Destroy.
        /// </summary>
        private static void ConsumeTotem(TotemItemMarker marker)
        {
            if (marker == null)
            {
                return;
            }
            marker.Consumed = true;
            Component phys = GetComponentByName(marker.gameObject, "PhysGrabObject");
            if (phys != null)
            {
                try
                {
                    MethodInfo despawn = FindMethod(phys.GetType(), "DestroyPhysGrabObject", Type.EmptyTypes);
                    if (despawn != null)
                    {
                        despawn.Invoke(phys, null);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Native totem despawn failed; falling back to local object destroy: " + ex.Message);
                }
            }
            UnityEngine.Object.Destroy(marker.gameObject);
        }

        /// <summary>
        /// Writes healthSet, health and invincibleTimer through reflection; only a failed health
        /// write returns false. It then finds the PhotonView RPC overload taking a string, an enum
        /// target and an object array, and sends UpdateHealthRPC with the enum's zero value and
        /// health, maxHealth (100 when unreadable), true and false. A failed send is logged but
        /// still returns true.
        /// </summary>
        private static bool SetHealthAndSync(object healthObject, int health)
        {
            if (healthObject == null)
            {
                return false;
            }
            int maxHealth = ToInt(GetMember(healthObject, "maxHealth"), 100);
            SetMember(healthObject, "healthSet", true);
            if (!SetMember(healthObject, "health", health))
            {
                return false;
            }
            SetMember(healthObject, "invincibleTimer", InvulnerabilitySeconds);

            object photonView = GetMember(healthObject, "photonView");
            if (photonView == null)
            {
                Component component = healthObject as Component;
                photonView = component == null ? null : GetComponentByName(component.gameObject, "Photon.Pun.PhotonView");
            }
            if (photonView != null)
            {
                try
                {
                    MethodInfo[] methods = photonView.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (MethodInfo method in methods)
                    {
                        if (method.Name != "RPC")
                        {
                            continue;
                        }
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length == 3 && parameters[0].ParameterType == typeof(string) &&
                            parameters[1].ParameterType.IsEnum && parameters[2].ParameterType == typeof(object[]))
                        {
                            object target = Enum.ToObject(parameters[1].ParameterType, 0);
                            method.Invoke(photonView, new object[] { "UpdateHealthRPC", target, new object[] { health, maxHealth, true, false } });
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Health was restored locally, but UpdateHealthRPC sync failed: " + ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Resolves a Transform from a Transform, GameObject or Component directly, otherwise from
        /// a transform or gameObject member read by reflection; returns null when none of these
        /// yields one.
        /// </summary>
        private static Transform ResolveAvatarTransform(object avatar)
        {
            if (avatar == null)
            {
                return null;
            }
            Transform transform = avatar as Transform;
            if (transform != null)
            {
                return transform;
            }
            GameObject gameObject = avatar as GameObject;
            if (gameObject != null)
            {
                return gameObject.transform;
            }
            Component component = avatar as Component;
            if (component != null)
            {
                return component.transform;
            }

            Transform resolvedTransform = GetMember(avatar, "transform") as Transform;
            if (resolvedTransform != null)
            {
                return resolvedTransform;
            }

            object rawGameObject = GetMember(avatar, "gameObject");
            GameObject resolvedGameObject = rawGameObject as GameObject;
            if (resolvedGameObject != null)
            {
                return resolvedGameObject.transform;
            }
            Component resolvedComponent = rawGameObject as Component;
            return resolvedComponent == null ? null : resolvedComponent.transform;
        }

        /// <summary>
        /// Builds the activation effect around the player with the same root placement as the G
        /// preview but for InvulnerabilitySeconds. When no Transform can be resolved or the effect
        /// cannot be prepared, it logs and returns without touching the already applied save.
        /// </summary>
        private static void SpawnActivationEffect(object avatar)
        {
            try
            {
                Transform player = ResolveAvatarTransform(avatar);
                if (player == null)
                {
                    string avatarType = avatar == null ? "<null>" : avatar.GetType().FullName;
                    Log.LogError("Activation FX skipped: could not resolve a Unity Transform from local avatar type " + avatarType + ".");
                    return;
                }

                GameObject effectRoot = new GameObject("Totem_Immortality_Activation_FX");
                Vector3 effectOffset = Vector3.up * EffectPlaneOffsetUp;
                Quaternion rootRotation = Quaternion.Euler(0f, player.eulerAngles.y, 0f);
                Vector3 rootPosition = player.position + (rootRotation * effectOffset);
                effectRoot.transform.rotation = rootRotation;
                // Unity scales a MeshRenderer around its localPosition pivot. Keep the
                // multi-frame effect's spatial start payload centered where CSV/video order
                // intends it, while a rotated parent supplies the player-relative world offset.
                effectRoot.transform.position = rootPosition - (rootRotation * GetEffectLocalCenter());
                effectRoot.transform.localScale = Vector3.one;

                if (!PopulateActivationEffect(effectRoot, InvulnerabilitySeconds))
                {
                    UnityEngine.Object.Destroy(effectRoot);
                    Log.LogError("Activation FX failed to prepare on lethal damage; see [TotemEffect] messages for the VideoPlayer/material failure.");
                    return;
                }

                Log.LogInfo("Activation FX created at the local player body in world space. Avatar='" + player.name + "'; anchor='" + player.name + "'; plane-only display multiplier=" + EffectPlaneDisplayMultiplier.ToString("F1", CultureInfo.InvariantCulture) + "x; full MP4 frame preserved (no UV crop).");
            }
            catch (Exception ex)
            {
                Log.LogError("Could not spawn activation effect: " + ex);
            }
        }

        /// <summary>
        /// Returns the mean position of the FrameStart poses, the point the effect root is offset
        /// by. Example: poses (0, 1, 0) and (0, 1.4, 0.2) give (0, 1.2, 0.1). Any missing clip,
        /// frame or pose yields zero.
        /// </summary>
        internal static Vector3 GetEffectLocalCenter()
        {
            if (EffectClip == null || EffectClip.Frames == null || EffectClip.Frames.Count == 0)
            {
                return Vector3.zero;
            }

            TotemEffectPose[] poses;
            if (!EffectClip.Frames.TryGetValue(EffectClip.FrameStart, out poses) || poses == null || poses.Length == 0)
            {
                return Vector3.zero;
            }

            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (TotemEffectPose pose in poses)
            {
                sum += pose.Position;
                count++;
            }
            return count > 0 ? sum / count : Vector3.zero;
        }

        /// <summary>
        /// Prepares the planes under the given root and hands them to TotemEffectDriver. It needs
        /// the MP4 on disk and the shared quad and material, rebuilding those if null. Planes come
        /// from the clip's PlaneCount clamped to 1 through 4, or 4 without a clip; the array is
        /// always length 4, so unused slots stay null. Returns false on any failure, and callers
        /// then destroy the root.
        /// </summary>
        private static bool PopulateActivationEffect(GameObject root, float duration)
        {
            if (root == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(EffectVideoPath) || !File.Exists(EffectVideoPath))
            {
                Log.LogError("Activation FX skipped: original MP4 is missing: " + EffectVideoPath);
                return false;
            }

            if (EffectQuad == null)
            {
                EffectQuad = CreateEffectQuad();
            }
            if (EffectMaterial == null)
            {
                EffectMaterial = CreateEffectMaterial();
            }
            if (EffectMaterial == null || EffectQuad == null)
            {
                Log.LogError("Activation FX skipped: additive MP4 material or Blender plane mesh is unavailable.");
                return false;
            }

            // The material is copied per effect so each effect's changes stay on its own copy; a
            // failing plane destroys only this copy, and the already built planes go with the
            // root.
            Material effectMaterial = new Material(EffectMaterial);
            effectMaterial.name = root.name + "_MP4_Material";

            Transform[] planeTransforms = new Transform[4];
            int planeCount = EffectClip != null ? Mathf.Clamp(EffectClip.PlaneCount, 1, 4) : 4;
            for (int index = 0; index < planeCount; index++)
            {
                planeTransforms[index] = CreateEffectPlane(root.transform, "AnimatedPlane_" + index, effectMaterial, EffectQuad);
                if (planeTransforms[index] == null)
                {
                    UnityEngine.Object.Destroy(effectMaterial);
                    return false;
                }
            }

            TotemEffectDriver driver = root.AddComponent<TotemEffectDriver>();
            driver.Initialize(planeTransforms, EffectClip, effectMaterial, EffectVideoPath, duration);
            Log.LogInfo("3D MP4 effect prepared: planes=" + planeCount + "; mesh bounds=" + EffectQuad.bounds.size.ToString() +
                "; video=effect_video.mp4; shader=" + effectMaterial.shader.name + "; plane-only display multiplier=" + EffectPlaneDisplayMultiplier.ToString("F1", CultureInfo.InvariantCulture) +
                "x; root scale=1; first-frame renderers hidden until alpha-key processing completes.");
            return true;
        }

        /// <summary>
        /// Creates one child plane sharing the given mesh and material. The renderer starts
        /// disabled, so nothing is drawn until something enables it, and shadows and dynamic
        /// occlusion are turned off.
        /// </summary>
        private static Transform CreateEffectPlane(Transform parent, string name, Material material, Mesh mesh)
        {
            GameObject plane = new GameObject(name);
            plane.transform.SetParent(parent, false);

            MeshFilter meshFilter = plane.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;

            MeshRenderer renderer = plane.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.enabled = false;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.allowOcclusionWhenDynamic = false;
            plane.SetActive(true);
            return plane.transform;
        }

        /// <summary>
        /// A 2 by 2 quad lying in the local XZ plane at y = 0, so its bounds are 2 by 0 by 2. UV
        /// (0, 0) sits at (-1, 0, 1) and (1, 1) at (1, 0, -1), so the texture's v axis runs toward
        /// local -Z.
        /// </summary>
        private static Mesh CreateEffectQuad()
        {
            Mesh mesh = new Mesh();
            mesh.name = "TotemEffectQuad";
            mesh.vertices = new[]
            {
                new Vector3(-1f, 0f, 1f),
                new Vector3(1f, 0f, 1f),
                new Vector3(1f, 0f, -1f),
                new Vector3(-1f, 0f, -1f)
            };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material CreateEffectMaterial()
        {
            // The first available shader in the chain is used; null is returned when none exists,
            // and PopulateActivationEffect then refuses to build an effect.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                            Shader.Find("Unlit/Transparent") ??
                            Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Log.LogError("No built-in transparent unlit shader was found. The MP4 effect will not be drawn as an opaque rectangle.");
                return null;
            }

            // Alpha-blended rather than cutout, so soft edges of the MP4 stay fractional.
            Material material = new Material(shader);
            material.name = "TotemOriginalMP4_BlenderAlphaMaterial";
            // Queue 3000 is Unity's Transparent queue, so the planes draw after opaque geometry.
            material.renderQueue = 3000;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            // Tint, color and emission are set to 2 on the RGB channels where the shader exposes
            // them, which shaders that multiply by these colors turn into brighter output; alpha
            // stays 1.
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(2f, 2f, 2f, 1f));
            if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(2f, 2f, 2f, 1f));
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", new Color(2f, 2f, 2f, 1f));
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Off);
            // With depth writes off, overlapping planes do not hide one another, and culling off
            // shows each plane from both sides.
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            return material;
        }

        /// <summary>
        /// Postfixes every non-abstract, non-generic method with the given name, each overload
        /// separately; a failure on one is logged and the rest are still patched.
        /// </summary>
        private static void PatchAllNamedMethods(Type type, string methodName, string postfixName)
        {
            if (type == null)
            {
                return;
            }

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                if (method.Name != methodName || method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }
                try
                {
                    Harmony.Patch(method, postfix: NewHarmonyMethod(postfixName));
                    Log.LogInfo("Totem price lock hook installed on " + type.Name + "." + method.Name + ".");
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Could not install price lock hook on " + type.Name + "." + method.Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Finds nested iterator types whose names contain DollarValueSet and postfixes their
        /// MoveNext, so the clamp runs after each step of the delayed price write.
        /// </summary>
        private static void PatchValuablePriceIterators(Type valuableType)
        {
            if (valuableType == null)
            {
                return;
            }

            // DollarValueSet() starts an iterator that later writes the value a second
            // time, so a start-method postfix alone can be overwritten. Hook the
            // iterator's own MoveNext as well.
            Type[] nested = valuableType.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public);
            foreach (Type type in nested)
            {
                if (type.Name.IndexOf("DollarValueSet", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                MethodInfo moveNext = type.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (moveNext == null)
                {
                    continue;
                }
                try
                {
                    Harmony.Patch(moveNext, postfix: NewHarmonyMethod("ValuablePriceIteratorMoveNextPostfix"));
                    Log.LogInfo("Fixed-price postfix installed on " + type.Name + ".MoveNext; this catches the game's delayed DollarValueSet coroutine.");
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Could not patch price coroutine " + type.Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs after each MoveNext step; scans the iterator object's fields for a Component and,
        /// on the first one that leads to a TotemItemMarker, re-applies the fixed price and stops.
        /// Failures are logged at debug level only.
        /// </summary>
        private static void ValuablePriceIteratorMoveNextPostfix(object __instance)
        {
            if (__instance == null)
            {
                return;
            }
            try
            {
                FieldInfo[] fields = __instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (FieldInfo field in fields)
                {
                    Component component = field.GetValue(__instance) as Component;
                    if (component == null)
                    {
                        continue;
                    }
                    TotemItemMarker marker = FindTotemMarkerForComponent(component);
                    if (marker != null)
                    {
                        ApplyFixedPriceToMarker(marker);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogDebug("Could not inspect DollarValueSet iterator owner: " + ex.Message);
            }
        }

        /// <summary>
        /// Postfixes every method named PriceGet in Assembly-CSharp and REPOLib whose return type
        /// is int, float, double or long; other return types are skipped. DeclaredOnly with the
        /// module-and-token key means each method body is patched once even when reached through
        /// several types.
        /// </summary>
        private static void PatchTotemPriceGetters()
        {
            int installed = 0;
            HashSet<string> patchedTargets = new HashSet<string>(StringComparer.Ordinal);
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int assemblyIndex = 0; assemblyIndex < assemblies.Length; assemblyIndex++)
            {
                Assembly assembly = assemblies[assemblyIndex];
                string assemblyName = assembly.GetName().Name ?? string.Empty;

                // Only scan the game's Assembly-CSharp and REPOLib.
                if (assemblyName != "Assembly-CSharp" && assemblyName != "REPOLib")
                {
                    continue;
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // A partial type load still yields the types that did load; unloaded entries
                    // are null and are skipped below.
                    types = ex.Types;
                }
                catch
                {
                    continue;
                }
                if (types == null)
                {
                    continue;
                }

                foreach (Type type in types)
                {
                    if (type == null)
                    {
                        continue;
                    }

                    MethodInfo[] methods;
                    try
                    {
                        methods = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (MethodInfo method in methods)
                    {
                        if (method.Name != "PriceGet" || method.IsAbstract || method.ContainsGenericParameters)
                        {
                            continue;
                        }
                        // A method's metadata token is unique within its module, so module version
                        // ID plus token identifies one method body.
                        string targetKey = method.Module.ModuleVersionId.ToString("N") + ":" + method.MetadataToken.ToString();
                        if (!patchedTargets.Add(targetKey))
                        {
                            continue;
                        }

                        string postfixName = null;
                        Type returnType = method.ReturnType;
                        if (returnType == typeof(int))
                        {
                            postfixName = "ValuePriceGetIntPostfix";
                        }
                        else if (returnType == typeof(float))
                        {
                            postfixName = "ValuePriceGetFloatPostfix";
                        }
                        else if (returnType == typeof(double))
                        {
                            postfixName = "ValuePriceGetDoublePostfix";
                        }
                        else if (returnType == typeof(long))
                        {
                            postfixName = "ValuePriceGetLongPostfix";
                        }
                        if (postfixName == null)
                        {
                            continue;
                        }
                        try
                        {
                            Harmony.Patch(method, postfix: NewHarmonyMethod(postfixName));
                            installed++;
                            Log.LogInfo("Fixed-price PriceGet hook installed: " + type.FullName + "." + method.Name + " -> " + returnType.Name + ". This catches the actual nested price calculation.");
                        }
                        catch (Exception ex)
                        {
                            Log.LogWarning("Could not hook price getter " + type.FullName + "." + method.Name + ": " + ex.Message);
                        }
                    }
                }
            }
            if (installed == 0)
            {
                Log.LogError("No PriceGet methods were found in Assembly-CSharp/REPOLib; the shop display price cannot be clamped at its calculation source.");
            }
            else
            {
                Log.LogInfo("Installed " + installed.ToString() + " PriceGet hook(s); totem-only result will be clamped to exactly $10,000 after game multipliers.");
            }
        }

        /// <summary>
        /// Recognises the totem's Item by reference first, then by a Unity object name equal to
        /// ItemAssetName or containing the display name, then by itemName, itemAssetName or name
        /// members. Example: an object named "Item Totem of Immortality(Clone)" matches by
        /// substring.
        /// </summary>
        private static bool IsTotemItemData(object itemData)
        {
            if (itemData == null)
            {
                return false;
            }
            if (itemData == RegisteredItem)
            {
                return true;
            }
            UnityEngine.Object unityObject = itemData as UnityEngine.Object;
            if (unityObject != null)
            {
                string unityName = unityObject.name;
                if (string.Equals(unityName, ItemAssetName, StringComparison.OrdinalIgnoreCase) ||
                    unityName.IndexOf(DisplayName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            string[] textMemberNames = { "itemName", "itemAssetName", "name" };
            foreach (string memberName in textMemberNames)
            {
                string itemText = GetMember(itemData, memberName) as string;
                if (!string.IsNullOrEmpty(itemText) &&
                    (string.Equals(itemText, DisplayName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(itemText, ItemAssetName, StringComparison.OrdinalIgnoreCase) ||
                     itemText.IndexOf(DisplayName, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Treats two values as the same when they are the same reference, Equal, or the same Unity
        /// object; the casts let Unity's overloaded equality apply, which plain object comparison
        /// would not.
        /// </summary>
        private static bool SameValueIdentity(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            if (ReferenceEquals(left, right) || object.Equals(left, right))
            {
                return true;
            }
            UnityEngine.Object leftObject = left as UnityEngine.Object;
            UnityEngine.Object rightObject = right as UnityEngine.Object;
            return leftObject != null && rightObject != null && leftObject == rightObject;
        }

        /// <summary>
        /// Tests whether a Value belongs to the totem, in order of cost: identity with
        /// RegisteredValue, its object name, the registered item's and prefab's value, every
        /// ItemAttributes in the scene, and finally the StatsManager catalog. A value that matches
        /// nothing goes through every stage, including the scene-wide FindObjectsOfType.
        /// </summary>
        private static bool IsRegisteredTotemValue(object valueInstance)
        {
            if (valueInstance == null)
            {
                return false;
            }
            if (SameValueIdentity(valueInstance, RegisteredValue))
            {
                return true;
            }

            UnityEngine.Object unityValue = valueInstance as UnityEngine.Object;
            if (unityValue != null &&
                (unityValue.name.IndexOf(DisplayName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                 unityValue.name.IndexOf("FixedPriceValue", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            // Identify the value through its item linkage instead of a price string.
            object registeredItemValue = GetMember(RegisteredItem, "value");
            if (SameValueIdentity(valueInstance, registeredItemValue))
            {
                return true;
            }
            Component itemAttributes = RegisteredPrefab == null ? null : GetComponentByName(RegisteredPrefab, "ItemAttributes");
            object attributesItem = GetMember(itemAttributes, "item");
            if (IsTotemItemData(attributesItem) && SameValueIdentity(valueInstance, GetMember(attributesItem, "value")))
            {
                return true;
            }

            // Dynamic shop rows may be instantiated from their owning ItemAttributes.
            Type itemAttributesType = FindGameType("ItemAttributes");
            if (itemAttributesType != null)
            {
                UnityEngine.Object[] allAttributes = UnityEngine.Object.FindObjectsOfType(itemAttributesType, true);
                for (int i = 0; i < allAttributes.Length; i++)
                {
                    Component component = allAttributes[i] as Component;
                    if (component == null)
                    {
                        continue;
                    }
                    object itemData = GetMember(component, "item");
                    if (IsTotemItemData(itemData) && SameValueIdentity(valueInstance, GetMember(itemData, "value")))
                    {
                        return true;
                    }
                }
            }

            // Non-loaded copies remain identifiable through the catalog.
            IDictionary dictionary = GetMember(GetStaticMember(FindGameType("StatsManager"), "instance"), "itemDictionary") as IDictionary;
            if (dictionary != null)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    object itemData = entry.Value;
                    if (IsTotemItemData(itemData) && SameValueIdentity(valueInstance, GetMember(itemData, "value")))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A PriceGet call concerns the totem when the instance is the totem's Value or Item, sits
        /// in a totem hierarchy, or when any argument is, or exposes through value or item, the
        /// totem's Value or Item.
        /// </summary>
        private static bool IsRegisteredTotemValueCall(object instance, object[] args)
        {
            if (IsRegisteredTotemValue(instance) || IsTotemItemData(instance))
            {
                return true;
            }

            Component instanceComponent = instance as Component;
            if (instanceComponent != null && FindTotemMarkerForComponent(instanceComponent) != null)
            {
                return true;
            }

            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    object argument = args[i];
                    if (IsRegisteredTotemValue(argument) || IsTotemItemData(argument))
                    {
                        return true;
                    }
                    if (argument != null)
                    {
                        object nestedValue = GetMember(argument, "value");
                        object nestedItem = GetMember(argument, "item");
                        if (IsRegisteredTotemValue(nestedValue) || IsTotemItemData(nestedItem))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static void LogPriceGetterClampOnce()
        {
            if (PriceGetterClampLogged)
            {
                return;
            }
            PriceGetterClampLogged = true;
            Log.LogInfo("[PriceLock] The shop's PriceGet calculation for Totem of Immortality was intercepted after game multipliers; final returned price is $10,000.");
        }

        /// <summary>
        /// Runs after the game computed its price, so multipliers are already applied; for totem
        /// calls the result is replaced with ShopPrice, otherwise it is left unchanged.
        /// </summary>
        private static void ValuePriceGetIntPostfix(object __instance, object[] __args, ref int __result)
        {
            if (IsRegisteredTotemValueCall(__instance, __args))
            {
                __result = ShopPrice;
                LogPriceGetterClampOnce();
            }
        }

        private static void ValuePriceGetFloatPostfix(object __instance, object[] __args, ref float __result)
        {
            if (IsRegisteredTotemValueCall(__instance, __args))
            {
                __result = ShopPrice;
                LogPriceGetterClampOnce();
            }
        }

        private static void ValuePriceGetDoublePostfix(object __instance, object[] __args, ref double __result)
        {
            if (IsRegisteredTotemValueCall(__instance, __args))
            {
                __result = ShopPrice;
                LogPriceGetterClampOnce();
            }
        }

        private static void ValuePriceGetLongPostfix(object __instance, object[] __args, ref long __result)
        {
            if (IsRegisteredTotemValueCall(__instance, __args))
            {
                __result = ShopPrice;
                LogPriceGetterClampOnce();
            }
        }

        /// <summary>
        /// Writes a member only when it is a numeric field or a writable non-indexed numeric
        /// property, nullable ones included; anything else, such as a bool of the same name, is
        /// left alone and false is returned. Base types are walked and fields win over properties
        /// at each level. A float such as 10000 converts exactly to integer fields.
        /// </summary>
        private static bool SetNumericMember(object target, string memberName, float value)
        {
            if (target == null)
            {
                return false;
            }

            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = type.GetField(memberName, flags);
                if (field != null)
                {
                    Type rawType = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                    if (rawType != typeof(byte) && rawType != typeof(sbyte) && rawType != typeof(short) &&
                        rawType != typeof(ushort) && rawType != typeof(int) && rawType != typeof(uint) &&
                        rawType != typeof(long) && rawType != typeof(ulong) && rawType != typeof(float) &&
                        rawType != typeof(double) && rawType != typeof(decimal))
                    {
                        return false;
                    }
                    return SetMember(target, memberName, value);
                }

                PropertyInfo property = type.GetProperty(memberName, flags);
                if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    Type rawType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    if (rawType != typeof(byte) && rawType != typeof(sbyte) && rawType != typeof(short) &&
                        rawType != typeof(ushort) && rawType != typeof(int) && rawType != typeof(uint) &&
                        rawType != typeof(long) && rawType != typeof(ulong) && rawType != typeof(float) &&
                        rawType != typeof(double) && rawType != typeof(decimal))
                    {
                        return false;
                    }
                    return SetMember(target, memberName, value);
                }
            }
            return false;
        }

        /// <summary>
        /// Pins the Item's nested Value bounds to ShopPrice and its multipliers to 1, then any
        /// matching members on the Item itself; returns true when at least one member was written.
        /// </summary>
        private static bool ApplyFixedPriceToItemData(object itemData)
        {
            if (itemData == null)
            {
                return false;
            }

            bool changed = false;
            object runtimeValue = GetMember(itemData, "value");
            if (runtimeValue != null)
            {
                changed |= SetNumericMember(runtimeValue, "valueMin", ShopPrice);
                changed |= SetNumericMember(runtimeValue, "valueMax", ShopPrice);
                changed |= SetNumericMember(runtimeValue, "valueMultiplier", 1f);
                changed |= SetNumericMember(runtimeValue, "itemValueMultiplier", 1f);
            }

            // Some code reads the item definition rather than its nested Value. Keep
            // both representations fixed if they expose direct fields.
            changed |= SetNumericMember(itemData, "valueMin", ShopPrice);
            changed |= SetNumericMember(itemData, "valueMax", ShopPrice);
            changed |= SetNumericMember(itemData, "itemValueMin", ShopPrice);
            changed |= SetNumericMember(itemData, "itemValueMax", ShopPrice);
            changed |= SetNumericMember(itemData, "valueMultiplier", 1f);
            changed |= SetNumericMember(itemData, "itemValueMultiplier", 1f);
            return changed;
        }

        /// <summary>
        /// Finds the marker on the component's object or any ancestor first, then among its
        /// children, inactive included; returns null for a null component.
        /// </summary>
        private static TotemItemMarker FindTotemMarkerForComponent(Component component)
        {
            if (component == null)
            {
                return null;
            }

            for (Transform current = component.transform; current != null; current = current.parent)
            {
                TotemItemMarker marker = current.GetComponent<TotemItemMarker>();
                if (marker != null)
                {
                    return marker;
                }
            }
            return component.GetComponentInChildren<TotemItemMarker>(true);
        }

        /// <summary>
        /// Clamps one totem instance: its ItemAttributes' Item data, found on the marker's subtree
        /// or an ancestor, and every ValuableObject on the marker, its children and its parents,
        /// deduplicated by instance ID. Each warning is latched per marker. Example: a
        /// dollarValueCurrent of 12500 differs by more than 0.5, so one correction warning is
        /// logged before the write.
        /// </summary>
        private static void ApplyFixedPriceToMarker(TotemItemMarker marker)
        {
            if (marker == null)
            {
                return;
            }

            Component itemAttributes = GetComponentByName(marker.gameObject, "ItemAttributes");
            if (itemAttributes == null)
            {
                for (Transform parent = marker.transform.parent; parent != null && itemAttributes == null; parent = parent.parent)
                {
                    itemAttributes = GetComponentByName(parent.gameObject, "ItemAttributes");
                }
            }
            if (itemAttributes != null)
            {
                ApplyFixedPriceToItemData(GetMember(itemAttributes, "item"));
            }

            Type valuableType = FindGameType("ValuableObject");
            if (valuableType == null)
            {
                if (!marker.PriceLockNoValuableLogged)
                {
                    marker.PriceLockNoValuableLogged = true;
                    Log.LogWarning("[PriceLock] Could not resolve ValuableObject type while enforcing the totem's $10,000 value.");
                }
                return;
            }

            List<Component> valuables = new List<Component>();
            HashSet<int> seen = new HashSet<int>();
            Action<Component[]> addValuables = delegate(Component[] components)
            {
                if (components == null)
                {
                    return;
                }
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null || !valuableType.IsInstanceOfType(component))
                    {
                        continue;
                    }
                    int id = component.GetInstanceID();
                    if (seen.Add(id))
                    {
                        valuables.Add(component);
                    }
                }
            };

            // Valuable components can live on the object itself, one of its children
            // or a parent. Enforce the complete tree; do not stop at the first one.
            addValuables(marker.GetComponents(valuableType));
            addValuables(marker.GetComponentsInChildren(valuableType, true));
            addValuables(marker.GetComponentsInParent(valuableType, true));

            if (valuables.Count == 0)
            {
                if (!marker.PriceLockNoValuableLogged)
                {
                    marker.PriceLockNoValuableLogged = true;
                    Log.LogWarning("[PriceLock] Totem marker was found, but no ValuableObject exists on its object, parents, or children. the game's PriceGet calculation is patched separately as the authoritative price source.");
                }
                return;
            }

            foreach (Component valuable in valuables)
            {
                float current = ToFloat(GetMember(valuable, "dollarValueCurrent"), -1f);
                if (Math.Abs(current - ShopPrice) > 0.5f && !marker.PriceLockCorrectionLogged)
                {
                    marker.PriceLockCorrectionLogged = true;
                    Log.LogWarning("[PriceLock] Game value for this totem was " + current.ToString("F0", CultureInfo.InvariantCulture) + "; clamping parent/child ValuableObject to exactly $10,000.");
                }
                SetNumericMember(valuable, "dollarValueOverride", ShopPrice);
                SetNumericMember(valuable, "dollarValueOriginal", ShopPrice);
                SetNumericMember(valuable, "dollarValueCurrent", ShopPrice);
                SetNumericMember(valuable, "itemValueMin", ShopPrice);
                SetNumericMember(valuable, "itemValueMax", ShopPrice);
                SetNumericMember(valuable, "itemValueMultiplier", 1f);
                SetNumericMember(valuable, "valueMultiplier", 1f);
                // Marking the value as set presumably keeps the game's setup from overwriting it;
                // the member is written with SetMember, not SetNumericMember, because it is not
                // numeric.
                SetMember(valuable, "dollarValueSet", true);
            }
        }

        /// <summary>
        /// Re-applies the fixed price everywhere the totem's data can live: the registered Item,
        /// the prefab's Item, matching catalog entries, and every TotemItemMarker in the scene,
        /// inactive ones included. Does nothing before registration; reason appears only in the
        /// debug log.
        /// </summary>
        private static void ForceFixedTotemPrice(string reason)
        {
            if (!IsRegistered)
            {
                return;
            }

            bool refreshed = ApplyFixedPriceToItemData(RegisteredItem);
            if (RegisteredPrefab != null)
            {
                Component itemAttributes = GetComponentByName(RegisteredPrefab, "ItemAttributes");
                if (itemAttributes != null)
                {
                    refreshed |= ApplyFixedPriceToItemData(GetMember(itemAttributes, "item"));
                }
            }

            IDictionary dictionary = GetMember(GetStaticMember(FindGameType("StatsManager"), "instance"), "itemDictionary") as IDictionary;
            if (dictionary != null)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (IsTotemItemData(entry.Value))
                    {
                        refreshed |= ApplyFixedPriceToItemData(entry.Value);
                    }
                }
            }

            TotemItemMarker[] markers = UnityEngine.Object.FindObjectsOfType<TotemItemMarker>(true);
            foreach (TotemItemMarker marker in markers)
            {
                if (marker != null)
                {
                    ApplyFixedPriceToMarker(marker);
                    refreshed = true;
                }
            }

            Log.LogDebug("[PriceLock] Reapplied fixed $10,000 totem price after " + reason + ". Runtime totem instances=" + markers.Length + ". Data refreshed=" + refreshed + ".");
        }

        /// <summary>
        /// Clamps a single live marker; consumed markers are skipped, and any exception is logged
        /// at debug level so a per-frame caller is never interrupted.
        /// </summary>
        internal static void EnforceMarkerPrice(TotemItemMarker marker)
        {
            if (marker == null || marker.Consumed)
            {
                return;
            }
            try
            {
                ApplyFixedPriceToMarker(marker);
            }
            catch (Exception ex)
            {
                Log.LogDebug("Per-frame totem price clamp failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared postfix for the ValuableObject setters and its Update and LateUpdate; non-totem
        /// valuables and a null instance return at the null-marker check.
        /// </summary>
        private static void ValuableDollarValueSetPostfix(object __instance)
        {
            TotemItemMarker marker = FindTotemMarkerForComponent(__instance as Component);
            if (marker == null)
            {
                return;
            }
            ApplyFixedPriceToMarker(marker);
            Log.LogDebug("[PriceLock] Clamped spawned totem ValuableObject to exactly $10,000.");
        }

        private static void ShopPopulatePostfix()
        {
            ForceFixedTotemPrice("PunManager.ShopPopulateItemVolumes postfix");
        }

        /// <summary>
        /// Forces one totem into the shop before the game fills its volumes. Only the host or
        /// single player injects, and only once per ShopManager instance. Volumes whose itemVolume
        /// matches the item's come first; each is tried with a one-item list until SpawnShopItem
        /// accepts. The used volume is removed from itemVolumes and destroyed so the original
        /// population cannot fill it again.
        /// </summary>
        private static void ShopPopulatePrefix(object __instance, object[] __args)
        {
            try
            {
                // Registration is attempted here as well, so a shop reached before the retry
                // coroutine succeeded can still receive the item.
                if (!IsRegistered && !TryRegisterItem())
                {
                    return;
                }
                if (!IsShopAuthority())
                {
                    return;
                }

                object shopManager = GetStaticMember(FindGameType("ShopManager"), "instance");
                UnityEngine.Object shopObject = shopManager as UnityEngine.Object;
                if (shopObject == null)
                {
                    return;
                }
                int shopId = shopObject.GetInstanceID();
                if (shopId != LastShopManagerId)
                {
                    LastShopManagerId = shopId;
                    TotemInjectedThisShop = false;
                }
                if (TotemInjectedThisShop)
                {
                    ForceFixedTotemPrice("repeated shop population");
                    return;
                }

                ForceFixedTotemPrice("ShopPopulateItemVolumes prefix");
                IList volumes = GetMember(shopManager, "itemVolumes") as IList;
                IList itemSpawnList = FindItemSpawnList(__args);
                if (volumes == null || volumes.Count == 0)
                {
                    return;
                }
                if (itemSpawnList == null)
                {
                    return;
                }

                MethodInfo spawnMethod = FindSpawnShopItemMethod(__instance.GetType());
                if (spawnMethod == null)
                {
                    Log.LogWarning("PunManager.SpawnShopItem was not found; guaranteed shop insertion is unavailable.");
                    return;
                }

                object desiredVolumeType = GetMember(RegisteredItem, "itemVolume");
                List<object> candidates = new List<object>();
                foreach (object candidate in volumes)
                {
                    if (candidate != null)
                    {
                        candidates.Add(candidate);
                    }
                }
                // Prefer an unused row for the item's configured volume type. If that
                // row cannot accept the item locally, continue to the remaining rows.
                candidates.Sort(delegate (object a, object b)
                {
                    // Rows matching the item's configured volume sort first; all others compare
                    // equal and keep no particular order among themselves.
                    bool aPreferred = Equals(GetMember(a, "itemVolume"), desiredVolumeType);
                    bool bPreferred = Equals(GetMember(b, "itemVolume"), desiredVolumeType);
                    if (aPreferred == bPreferred)
                    {
                        return 0;
                    }
                    return aPreferred ? -1 : 1;
                });

                foreach (object volume in candidates)
                {
                    object volumeType = GetMember(volume, "itemVolume");
                    if (!Equals(volumeType, desiredVolumeType))
                    {
                        // Overwrites the registered item's volume type to fit this row; the change
                        // persists, so later shops start by preferring the last type written.
                        SetMember(RegisteredItem, "itemVolume", volumeType);
                    }

                    Type itemType = RegisteredItem.GetType();
                    // SpawnShopItem takes a typed List of the item class, so a generic list of the
                    // Item's runtime type is built by reflection.
                    Type listType = typeof(List<>).MakeGenericType(itemType);
                    IList availableItems = Activator.CreateInstance(listType) as IList;
                    if (availableItems == null)
                    {
                        continue;
                    }
                    availableItems.Add(RegisteredItem);

                    // The third argument is passed by reference; 0 is boxed into the array and
                    // whatever the method writes back lands in apiArgs, which is then ignored.
                    object[] apiArgs = new object[] { volume, availableItems, 0, false, itemSpawnList };
                    object result = spawnMethod.Invoke(__instance, apiArgs);
                    // A non-bool result, including a void method's null, counts as success, as
                    // does true.
                    if (!(result is bool) || (bool)result)
                    {
                        ForceFixedTotemPrice("after SpawnShopItem");
                        volumes.Remove(volume);
                        Component component = volume as Component;
                        if (component != null)
                        {
                            UnityEngine.Object.Destroy(component.gameObject);
                        }
                        TotemInjectedThisShop = true;
                        Log.LogInfo("Forced Totem of Immortality into the shop stock for this visit.");
                        return;
                    }
                }
                Log.LogWarning("The shop item was registered, but no free ItemVolume accepted the forced spawn this visit.");
            }
            catch (Exception ex)
            {
                Log.LogError("Guaranteed shop insertion failed: " + ex);
            }
        }

        /// <summary>
        /// Returns the first argument that is a single-type generic IList whose element type is
        /// named ItemSpawn, or null when no argument qualifies.
        /// </summary>
        private static IList FindItemSpawnList(object[] args)
        {
            if (args == null)
            {
                return null;
            }
            foreach (object candidate in args)
            {
                IList list = candidate as IList;
                if (list == null)
                {
                    continue;
                }
                Type type = candidate.GetType();
                if (type.IsGenericType && type.GetGenericArguments().Length == 1 &&
                    type.GetGenericArguments()[0].Name == "ItemSpawn")
                {
                    return list;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches SpawnShopItem by shape only: five parameters, an ItemVolume first, a generic
        /// list second, an int passed by reference third and a bool fourth; the fifth is not
        /// checked.
        /// </summary>
        private static MethodInfo FindSpawnShopItemMethod(Type punManagerType)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (MethodInfo method in punManagerType.GetMethods(flags))
            {
                if (method.Name != "SpawnShopItem")
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 5 &&
                    parameters[0].ParameterType.Name == "ItemVolume" &&
                    parameters[1].ParameterType.IsGenericType &&
                    parameters[2].ParameterType == typeof(int).MakeByRefType() &&
                    parameters[3].ParameterType == typeof(bool))
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the game's SemiFunc.IsMasterClientOrSingleplayer when present and returning bool.
        /// Otherwise reads PhotonNetwork: outside a room counts as authority, inside a room only
        /// the master client does.
        /// </summary>
        private static bool IsShopAuthority()
        {
            Type semiFunc = FindGameType("SemiFunc");
            MethodInfo authority = semiFunc == null ? null : semiFunc.GetMethod("IsMasterClientOrSingleplayer", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (authority != null)
            {
                object result = authority.Invoke(null, null);
                if (result is bool)
                {
                    return (bool)result;
                }
            }
            Type photonNetwork = FindGameType("Photon.Pun.PhotonNetwork");
            bool inRoom = ToBool(GetStaticMember(photonNetwork, "InRoom"), false);
            if (!inRoom)
            {
                return true;
            }
            return ToBool(GetStaticMember(photonNetwork, "IsMasterClient"), false);
        }

        /// <summary>
        /// Searches the GameObject and its children, inactive included, for the first component of
        /// the named game type; null when the type or component is missing.
        /// </summary>
        private static Component GetComponentByName(GameObject go, string typeName)
        {
            if (go == null)
            {
                return null;
            }
            Type type = FindGameType(typeName);
            return type == null ? null : go.GetComponentInChildren(type, true);
        }

        /// <summary>
        /// Resolves a type by full name: Assembly-CSharp first, then Type.GetType's default lookup,
        /// then every loaded assembly, ignoring assemblies that throw. Names must include their
        /// namespace, as in "REPOLib.Modules.Items", and nothing is cached, so every call repeats
        /// the search.
        /// </summary>
        private static Type FindGameType(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Type found = Type.GetType(name + ", Assembly-CSharp", false);
            if (found != null)
            {
                return found;
            }
            found = Type.GetType(name, false);
            if (found != null)
            {
                return found;
            }
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    found = assemblies[i].GetType(name, false);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                    // Ignore inaccessible assemblies during type discovery.
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a static field, or failing that a static property, of any visibility; without
        /// FlattenHierarchy only statics declared on the type itself are found. Null covers both
        /// missing members and null values.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = type.GetField(name, flags);
            if (field != null)
            {
                return field.GetValue(null);
            }
            PropertyInfo property = type.GetProperty(name, flags);
            return property == null ? null : property.GetValue(null, null);
        }

        /// <summary>
        /// Reads an instance field or non-indexed property, walking base types with DeclaredOnly so
        /// private members of base classes are found; at each level a field wins over a property.
        /// Null means missing, unreadable as absent, or null.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                {
                    return field.GetValue(target);
                }
                PropertyInfo property = type.GetProperty(name, flags);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(target, null);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the first matching field or writable non-indexed property found walking up the
        /// base types, after converting the value. Returns false when the member is missing or the
        /// conversion or write throws; a read-only property is passed over and the search continues
        /// in base types.
        /// </summary>
        private static bool SetMember(object target, string name, object value)
        {
            if (target == null)
            {
                return false;
            }
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                {
                    try
                    {
                        field.SetValue(target, ConvertForField(value, field.FieldType));
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                PropertyInfo property = type.GetProperty(name, flags);
                if (property != null && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    try
                    {
                        property.SetValue(target, ConvertForField(value, property.PropertyType), null);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the value unchanged when it already fits, converts to enums through its Int32
        /// value and between IConvertible types with invariant culture. Example: int 99 into a
        /// float field becomes 99f. Anything else is returned as is, and the caller's SetValue then
        /// throws, which SetMember reports as false.
        /// </summary>
        private static object ConvertForField(object value, Type destination)
        {
            if (value == null)
            {
                return null;
            }
            if (destination.IsInstanceOfType(value))
            {
                return value;
            }
            if (destination.IsEnum)
            {
                return Enum.ToObject(destination, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(destination))
            {
                return Convert.ChangeType(value, destination, CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// Copies only non-null values, so a member the source leaves null keeps the target's
        /// existing value.
        /// </summary>
        private static void CopyMember(object source, object target, string name)
        {
            object value = GetMember(source, name);
            if (value != null)
            {
                SetMember(target, name, value);
            }
        }

        /// <summary>
        /// Null and failed conversions both yield the fallback; HurtPrefix relies on -1 from here
        /// to let the original damage run when health is unreadable.
        /// </summary>
        private static int ToInt(object value, int fallback)
        {
            try
            {
                return value == null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Converts through Convert.ToBoolean, so numbers map to true when non-zero; null or an
        /// unconvertible value gives the fallback.
        /// </summary>
        private static bool ToBool(object value, bool fallback)
        {
            try
            {
                return value == null ? fallback : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Converts with invariant culture; null or a failed conversion gives the fallback, which
        /// ApplyFixedPriceToMarker sets to -1 so an unreadable current value is reported as -1.
        /// </summary>
        private static float ToFloat(object value, float fallback)
        {
            try
            {
                return value == null ? fallback : Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
