/*
 * Entry point of a mod that spawns avatar-based NPC bots and drives them every frame. All bots,
 * local and remote copies, live in the static Bots list. OnUpdate routes recognized speech to the
 * NPC the player faces, passes the held gun's barrel pose and the hand positions to each bot's
 * Tick, and offers NPC-to-NPC conversations once per second. Level load and unload hooks clear the
 * list and reset per-level caches, and saved NPC lists and wander points are keyed by the level
 * barcode. A menu tree built once at init covers spawning, management, saved NPCs, per-avatar
 * voice line recording and playback, voice commands and settings, and each change is written
 * straight back through Settings.Save.
 */
using System ;
using System . Collections ;
using System . Collections . Generic ;
using System . Diagnostics ;
using System . Globalization ;
using System . IO ;
using System . IO . Compression ;
using System . Linq ;
using System . Net . Http ;
using System . Text ;
using System . Text . RegularExpressions ;
using BoneLib;
using BoneLib . BoneMenu ;
using BoneLib . Notifications ;
using Il2CppSLZ . Marrow ;
using Il2CppSLZ . Marrow . Audio ;
using Il2CppSLZ . Marrow . Warehouse ;
using MelonLoader ;
using UnityEngine ;
using UnityEngine . AI ;

namespace NpcVoiceMod ; 

// ===========================================================================
// MAIN
// ===========================================================================
public class Main : MelonMod {
	/// <summary>
	/// Set in OnInitializeMelon, so other code can reach the running mod object after init.
	/// </summary>
	public static Main Instance ;
	/// <summary>
	/// Holds every NPC in the current level, both local ones and copies of other players' NPCs
	/// (IsRemote). It is cleared on level load and unload, and OnUpdate prunes entries whose Rig
	/// has been destroyed.
	/// </summary>
	public static readonly List<BotNpc> Bots = new ( ) ;

	/// <summary>
	/// Top menu page; the pages of the settings groups hang under it.
	/// </summary>
	Page _root ;
	/// <summary>
	/// Parent of the All Avatars list and of every per-avatar page that OpenAvatarPage creates.
	/// </summary>
	Page _voicePage ;
	Page _allAvatarsPage ; // ALL installed avatars (not just yours)
	readonly Dictionary<string , Page> _avatarPages = new ( ) ; // barcode -> branch shared by all NPCs with this avatar
	/// <summary>
	/// Created lazily by Preview and kept across scene loads, so it is reused for every preview.
	/// </summary>
	AudioSource _previewSource ;
	/// <summary>
	/// Increases on every SpawnInFront; taken modulo 3, it spreads consecutive spawns left, centre
	/// and right.
	/// </summary>
	int _spawnCounter ;
	/// <summary>
	/// Key for SavedNpcs and WanderPoints; stays empty until the first level-loaded event sets it.
	/// </summary>
	string _levelBarcode = "" ;
	/// <summary>
	/// Starts far in the past so LevelReady reports true before any level-loaded event has fired.
	/// </summary>
	static float _levelLoadedAt = - 100f ;
	/// <summary>
	/// Earliest time for the next TryConversations call; OnUpdate pushes it one second ahead each
	/// time it runs.
	/// </summary>
	float _nextChatCheck ;

	// -----------------------------------------------------------------------
	public static BotNpc FindBot ( RigManager rm ) {
		// Matches by the native Pointer, not by managed reference, so any wrapper of the same rig
		// finds its bot. The lookup is a linear scan and returns null for a null rig, an empty
		// list or no match.
		if ( rm == null || Bots . Count == 0 )
			return null ;
		var ptr = rm . Pointer ;
		foreach ( var b in Bots ) {
			if ( b . Rig != null && b . Rig . Pointer == ptr )
				return b ;
		}

		return null ;
	}

	// -----------------------------------------------------------------------
	public override void OnInitializeMelon ( ) {
		// Instance and Settings must exist before anything below reads them.
		Instance = this ;
		Settings . Init ( ) ;
		// Recorder settings and the default voice are applied before BuildMenu, so the microphone
		// and Default Voice buttons show the saved device and voice.
		Recorder . MaxSeconds = Settings . MaxRecordSeconds . Value ;
		Recorder . SelectedDevice = Settings . Microphone . Value ;
		ApplyDefaultVoice ( ) ;
		BuildMenu ( ) ;
		// Once the asset warehouse is ready, the All Avatars page replaces its "Loading..."
		// placeholder with the real list.
		Hooking . OnWarehouseReady += BuildAllAvatarsPage ;
		// The old scene's rigs are gone, so the list is emptied first. The load time is stored so
		// that LevelReady stays false for the next 2 seconds.
		Hooking . OnLevelLoaded += info => {
			Bots . Clear ( ) ;
			_levelBarcode = info . barcode ?? "" ;
			Sidewalk . ClearCache ( ) ;
			Net . ClearLevel ( ) ;
			_levelLoadedAt = Time . time ;
			WanderPoints . LoadLevel ( _levelBarcode ) ;
			// Auto-spawn saved NPCs after level load
			if ( Settings . AutoSpawnSaved . Value && SavedNpcs . Load ( _levelBarcode ) . Count > 0 )
				MelonCoroutines . Start ( AutoSpawnAfterLoad ( ) ) ;
		} ;
		// Cancelling the recorder here stops a recording that was started in one level from
		// carrying over into the next.
		Hooking . OnLevelUnloaded += ( ) => {
			Bots . Clear ( ) ;
			Recorder . Cancel ( ) ;
		} ;
		Hooking . OnGrabObject += ( obj , hand ) => OnGrab ( obj , hand ) ;
		LoggerInstance . Msg ( "Voice lines folder: " + VoiceLibrary . RootFolder ) ;
		// Speech recognition only starts at init when voice commands are enabled; the menu toggle
		// starts or stops it later.
		if ( Settings . VoiceCommands . Value )
			RestartSpeech ( ) ;
	}

	/// <summary>
	/// Stops the speech listener when the application quits.
	/// </summary>
	public override void OnApplicationQuit ( ) => SpeechListener . Stop ( ) ;

	// Fusion (if installed) loads after us – register lazily.
	public override void OnLateInitializeMelon ( ) => Net . Init ( ) ;

	/// <summary>
	/// Example: a level loaded at t=10 makes this true only once t is greater than 12.
	/// </summary>
	public static bool LevelReady => Time . time - _levelLoadedAt > 2f ;

	// Handle a heard spoken command.
	// =======================================================================
	// VOICE COMMANDS
	// =======================================================================
	void HandleSpeech ( Vector3 playerHead ) {
		while ( SpeechListener . Results . TryDequeue ( out var h ) ) {
			if ( h . Topic == null ) {
				if ( Settings . DebugLog . Value )
					LoggerInstance . Msg ( "[Speech] heard sentence without known words: '" + h . Text + "'" ) ;
				continue ;
			}

			if ( h . Confidence < Settings . SpeechConfidence . Value ) {
				LoggerInstance . Msg ( $"[Speech] too unsure ({h . Confidence:0.00}): {h . Text}" ) ;
				if ( Settings . ShowHeard . Value )
					Notify ( "(not sure) \"" + h . Text + "\"" , NotificationType . Information ) ;
				continue ;
			}

			// pick the NPC you are actually talking to: closest one roughly in front of you
			BotNpc target = null ;
			float bestRank = float . MaxValue ;
			// Without a head transform, world forward stands in for the look direction so the
			// ranking below still works.
			var look = BoneLib . Player . Head != null ? BoneLib . Player . Head . forward : Vector3 . forward ;
			foreach ( var b in Bots ) {
				// Only live, ready NPCs with a rig can be addressed.
				if ( b . Rig == null || b . Dead || ! b . Ready )
					continue ;
				var toHead = b . HeadPos - playerHead ;
				var d = toHead . magnitude ;
				// NPCs beyond ListenDistance are skipped unless they are already listening, for
				// example after being touched.
				if ( d > Settings . ListenDistance && ! b . IsListening )
					continue ;
				var facing = Vector3 . Dot ( look , toHead . normalized ) ;
				// A lower rank wins. An NPC 2 m straight ahead (facing 1) ranks 2*0.6=1.2, while
				// one 1 m directly behind (facing -1) ranks 1*2.6=2.6, so the one in view wins. A
				// listening NPC gets 100 subtracted and beats any non-listening one.
				var rank = d * (1.6f - facing) - (b . IsListening ? 100f : 0f) ;
				if ( rank < bestRank ) {
					bestRank = rank ;
					target = b ;
				}
			}

			LoggerInstance . Msg ( $"[Speech] heard '{h.Text}' -> {h.Topic} ({h.Confidence:0.00}) -> {(target != null ? target . AvatarTitle : "no NPC near")}" ) ;
			if ( Settings . ShowHeard . Value )
				Notify ( $"\"{h.Text}\" ({h.Topic})" , NotificationType . Information ) ;

			if ( target != null ) {
				// HandsUp is about a robber with a gun nearby: ALL NPCs in the
				// room react, so the crowd cooperates.
				if ( h . Topic == "HandsUp" ) {
					// HandsUp still needs some target in range, but then every live NPC within 10
					// m of the player reacts. For remote NPCs only the first one of each owner
					// triggers a send, so each owner gets one message.
					var sentTo = new HashSet<byte> ( ) ;
					foreach ( var b in Bots ) {
						if ( b . Rig == null || b . Dead || Vector3 . Distance ( b . HeadPos , playerHead ) > 10f )
							continue ;
						if ( ! b . IsRemote )
							b . React ( h . Topic , h . Text ) ;
						else if ( sentTo . Add ( b . Owner ) )
							Net . SendHeard ( b , h . Topic , h . Text , playerHead ) ;
					}

					// Skips the single-target dispatch below, since the crowd has already been
					// handled.
					continue ;
				}

				// Remote copies are only mirrors, so their owner gets the heard phrase; local NPCs
				// react directly.
				if ( target . IsRemote )
					Net . SendHeard ( target , h . Topic , h . Text , playerHead ) ;
				else
					target . React ( h . Topic , h . Text ) ;
			}
		}
	}

	// =======================================================================
	// SPAWN
	// =======================================================================
	void SpawnCurrentAvatar ( ) {
		// Any link in this property chain can be missing, so the read is wrapped and a failure
		// just leaves crate null.
		AvatarCrate crate = null ;
		try {
			crate = BoneLib . Player . RigManager . AvatarCrate . Crate ;
		}
		catch {
		}

		if ( crate == null ) {
			Notify ( "Could not read your avatar" , NotificationType . Error ) ;
			return ;
		}

		SpawnInFront ( crate . Barcode . ID , crate . Title ) ;
	}

	/// <summary>
	/// Spawns an NPC about 1.8 m in front of the player, on the ground, facing the player. It does
	/// nothing while the rig, head or warehouse is not ready, and it refuses once the number of
	/// local NPCs reaches MaxNpcs; remote copies do not count.
	/// </summary>
	public void SpawnInFront ( string barcode , string title ) {
		LoggerInstance . Msg ( "[Spawn] Spawn requested: " + title ) ;
		if ( BoneLib . Player . RigManager == null || BoneLib . Player . Head == null || ! AssetWarehouse . ready ) {
			LoggerInstance . Warning ( "[Spawn] Rig or warehouse not ready" ) ;
			return ;
		}

		if ( MyBots . Count ( ) >= Settings . MaxNpcs . Value ) {
			Notify ( $"Max {Settings.MaxNpcs.Value} NPCs (change in Settings)" , NotificationType . Warning ) ;
			return ;
		}

		var head = BoneLib . Player . Head ;
		var fwd = head . forward ;
		// Flattens the look direction. When looking nearly straight up or down the horizontal part
		// is under 0.1 m long, so world forward is used instead.
		fwd . y = 0f ;
		if ( fwd . sqrMagnitude < 0.01f )
			fwd = Vector3 . forward ;
		fwd . Normalize ( ) ;

		var right = Vector3 . Cross ( Vector3 . up , fwd ) ;
		// _spawnCounter 0 gives (0-1)*0.9 = 0.9 m to the left, 1 gives the centre, and 2 gives 0.9
		// m to the right; then the pattern repeats.
		var pos = head . position + fwd * 1.8f + right * ((_spawnCounter ++ % 3 - 1) * 0.9f) ;
		// If no ground is found under the point, the player's feet height is used.
		pos = GroundAt ( pos , BoneLib . Player . RigManager . physicsRig . feet . transform . position . y ) ;

		// animations here work on the default rig, so face the player – do not keep the player's look offset
		var yaw = Quaternion . LookRotation ( - fwd , Vector3 . up ) . eulerAngles . y ;

		SpawnBot ( barcode , title , Settings . Preset . Value , pos , yaw , true ) ;
	}

	/// <summary>
	/// Casts from 0.8 m above pos straight down for 5 m on all layers, ignoring triggers, so it
	/// finds ground from 0.8 m above to 4.2 m below the point. On a miss it keeps x and z and takes
	/// fallbackY.
	/// </summary>
	static Vector3 GroundAt ( Vector3 pos , float fallbackY ) {
		if ( Physics . Raycast ( pos + Vector3 . up * 0.8f , Vector3 . down , out var hit , 5f , ~ 0 , QueryTriggerInteraction . Ignore ) )
			return hit . point ;
		pos . y = fallbackY ;
		return pos ;
	}

	/// <summary>
	/// The rig is created asynchronously. In the callback the bot is initialised, and if Init
	/// throws it is destroyed and never listed. Otherwise it is listed right away but stays not
	/// Ready until the avatar swap finishes. Only then is it moved back to the spawn point, marked
	/// Ready and announced to the network, even if the swap failed and the default body remains.
	/// </summary>
	public void SpawnBot ( string barcode , string title , NpcPreset preset , Vector3 pos , float yaw , bool notify ) {
		LoggerInstance . Msg ( $"[Spawn] '{title}' ({barcode}) as {preset} at {pos}" ) ;
		if ( notify )
			Notify ( "Spawning " + title + "..." , NotificationType . Information ) ;
		BotFactory . CreateRig ( pos , Quaternion . Euler ( 0 , yaw , 0 ) , rm => {
			BotNpc bot = new ( ) {
				Rig = rm ,
				Preset = preset ,
				AvatarBarcode = barcode ,
				AvatarTitle = title ,
				Home = pos ,
				NetId = Net . NewId ( ) ,
				Owner = Net . LocalId ,
			} ;
			try {
				bot . Init ( yaw ) ;
			}
			catch ( Exception ex ) {
				LoggerInstance . Error ( "[Spawn] init failed: " + ex ) ;
				bot . Destroy ( ) ;
				return ;
			}

			Net . MakeFusionSafe ( rm . gameObject ) ;
			Bots . Add ( bot ) ;
			MelonCoroutines . Start ( BotFactory . SwapAvatar ( rm , barcode , ok => {
				LoggerInstance . Msg ( $"[Spawn] Avatar applied to {title}: {ok}" ) ;
				// The rig can be destroyed while the swap coroutine runs, for example by a level
				// change; the Unity null check catches that.
				if ( rm == null )
					return ;
				try {
					rm . Teleport ( pos , true ) ;
				}
				catch {
				}

				// Home is set again after the teleport, so saving later stores this spawn point.
				bot . Home = pos ;
				bot . OnAvatarReady ( ) ;
				bot . Ready = true ;
				Net . OnLocalSpawned ( bot ) ;
				if ( notify )
					Notify ( ok ? $"Spawned {title} ({preset})" : "Avatar failed, NPC uses default body" , ok ? NotificationType . Success : NotificationType . Warning ) ;
			} ) ) ;
		} ) ;
	}

	// a copy of a player's NPC, built locally from the network message
	public void SpawnRemote ( int id , byte owner , string barcode , string title , NpcPreset preset , Vector3 pos , float yaw ) {
		if ( BoneLib . Player . RigManager == null || ! AssetWarehouse . ready )
			return ;
		LoggerInstance . Msg ( $"[Net] player {owner} spawned '{title}' – creating copy" ) ;
		if ( new AvatarCrateReference ( barcode ) . Crate == null )
			LoggerInstance . Warning ( "[Net] you don't have the avatar '" + title + "' installed – the copy uses the default body" ) ;
		BotFactory . CreateRig ( pos , Quaternion . Euler ( 0 , yaw , 0 ) , rm => {
			BotNpc bot = new ( ) {
				Rig = rm ,
				Preset = preset ,
				AvatarBarcode = barcode ,
				AvatarTitle = title ,
				Home = pos ,
				NetId = id ,
				Owner = owner ,
				IsRemote = true ,
			} ;
			try {
				bot . Init ( yaw ) ;
			}
			catch ( Exception ex ) {
				LoggerInstance . Error ( "[Net] copy init failed: " + ex ) ;
				bot . Destroy ( ) ;
				return ;
			}

			Net . MakeFusionSafe ( rm . gameObject ) ;
			Bots . Add ( bot ) ;
			MelonCoroutines . Start ( BotFactory . SwapAvatar ( rm , barcode , ok => {
				if ( rm == null )
					return ;
				try {
					rm . Teleport ( pos , true ) ;
				}
				catch {
				}

				bot . OnAvatarReady ( ) ;
				bot . Ready = true ;
			} ) ) ;
		} ) ;
	}

	/// <summary>
	/// Evaluated again on every enumeration; it excludes remote copies and bots whose rig has been
	/// destroyed.
	/// </summary>
	IEnumerable<BotNpc> MyBots => Bots . Where ( b => ! b . IsRemote && b . Rig != null ) ;

	void RemoveAll ( ) {
		// The snapshot is needed because Bots.Remove changes the list that MyBots enumerates.
		foreach ( var b in MyBots . ToList ( ) ) {
			// The despawn is announced before the bot is destroyed.
			Net . OnLocalDespawned ( b ) ;
			b . Destroy ( ) ;
			Bots . Remove ( b ) ;
		}

		Notify ( "Your NPCs were removed" , NotificationType . Information ) ;
	}

	/// <summary>
	/// Kill and revive only affect this player's own NPCs; remote copies are left to their owners.
	/// </summary>
	void KillAll ( ) {
		foreach ( var b in MyBots )
			b . Die ( ) ;
	}

	void ReviveAll ( ) {
		foreach ( var b in MyBots )
			b . Revive ( ) ;
	}

	/// <summary>
	/// Example: bots 0 to 4 stand 2 m ahead at sideways offsets -1.8, -0.9, 0, 0.9 and 1.8 m; bot 5
	/// starts a second row at 3 m with offset -1.8 m. Each spot is grounded with the player's feet
	/// height as fallback.
	/// </summary>
	void BringAllHere ( ) {
		if ( BoneLib . Player . Head == null )
			return ;
		var fwd = BoneLib . Player . Head . forward ;
		fwd . y = 0f ;
		if ( fwd . sqrMagnitude < 0.01f )
			fwd = Vector3 . forward ;
		fwd . Normalize ( ) ;
		var right = Vector3 . Cross ( Vector3 . up , fwd ) ;
		var groundY = BoneLib . Player . RigManager . physicsRig . feet . transform . position . y ;
		var i = 0 ;
		foreach ( var b in MyBots ) {
			// rows of 5 positions in front of the player, so NPCs do not stack inside each other
			var sideways = (i % 5 - 2) * 0.9f ;
			var row = i / 5 ;
			i ++ ;
			var target = GroundAt ( BoneLib . Player . Head . position + fwd * (2f + row) + right * sideways , groundY ) ;
			b . TeleportTo ( target ) ;
		}
	}

	/// <summary>
	/// Stores each ready local NPC's spawn point (Home) and yaw for this level, replacing the
	/// level's previous list. NPCs still waiting for their avatar are skipped.
	/// </summary>
	void SaveNpcsHere ( ) {
		var list = new List<SavedNpcs . Entry> ( ) ;
		foreach ( var b in MyBots ) {
			if ( ! b . Ready )
				continue ;
			list . Add ( new SavedNpcs . Entry {
				Barcode = b . AvatarBarcode ,
				Title = b . AvatarTitle ,
				Preset = b . Preset ,
				Position = b . Home , // where NPCs were first spawned := leave them where they started
				Yaw = b . Yaw ,
			} ) ;
		}

		SavedNpcs . Save ( _levelBarcode , list ) ;
		Notify ( $"Saved {list.Count} NPCs for this level" , NotificationType . Success ) ;
	}

	/// <summary>
	/// With notify false an empty list passes silently; this is how the auto-spawn path calls it.
	/// </summary>
	void SpawnSavedNpcs ( bool notify ) {
		var list = SavedNpcs . Load ( _levelBarcode ) ;
		if ( list . Count == 0 ) {
			if ( notify )
				Notify ( "No saved NPCs for this level" , NotificationType . Information ) ;
			return ;
		}

		MelonCoroutines . Start ( SpawnSequence ( list ) ) ;
		if ( notify )
			Notify ( $"Spawning {list.Count} saved NPCs" , NotificationType . Information ) ;
	}

	/// <summary>
	/// Spawns one entry about every 0.6 s instead of all at once. It stops as soon as the number of
	/// local NPCs reaches MaxNpcs and skips entries whose avatar crate no longer resolves.
	/// </summary>
	IEnumerator SpawnSequence ( List<SavedNpcs . Entry> list ) {
		foreach ( var e in list ) {
			if ( MyBots . Count ( ) >= Settings . MaxNpcs . Value )
				break ;
			if ( new AvatarCrateReference ( e . Barcode ) . Crate == null ) {
				// avatar not installed anymore
				LoggerInstance . Warning ( "[Saved] Avatar not installed anymore: " + e . Title ) ;
				continue ;
			}

			SpawnBot ( e . Barcode , e . Title , e . Preset , e . Position , e . Yaw , false ) ;
			var t = Time . time + 0.6f ;
			while ( Time . time < t )
				yield return null ;
		}
	}

	/// <summary>
	/// Waits 4 s after the level loads, then checks again that a player rig exists and that
	/// auto-spawn is still enabled.
	/// </summary>
	IEnumerator AutoSpawnAfterLoad ( ) {
		var t = Time . time + 4f ; // wait a bit so the level is fully loaded
		while ( Time . time < t )
			yield return null ;
		if ( BoneLib . Player . RigManager != null && Settings . AutoSpawnSaved . Value )
			SpawnSavedNpcs ( false ) ;
	}

	// =======================================================================
	// UPDATE LOOP
	// =======================================================================
	public override void OnUpdate ( ) {
		// auto-stop recording at max length
		if ( Recorder . ReachedLimit ( ) )
			StopRecording ( ) ;

		SpeechListener . Update ( ) ;
		// The download thread only sets the flag; it is reported here on the main thread and reset
		// to 0, so each result is shown once. A successful install restarts speech when voice
		// commands are on.
		if ( _speechDownloadDone != 0 ) {
			var ok = _speechDownloadDone == 1 ;
			_speechDownloadDone = 0 ;
			Notify ( ok ? "Speech engine installed!" : "Download failed (see Status / log)" , ok ? NotificationType . Success : NotificationType . Error ) ;
			if ( ok && Settings . VoiceCommands . Value )
				RestartSpeech ( ) ;
		}

		// mic only on while an NPC is relevant (saves audio driver glitches)
		SpeechListener . Active = AnyNpcNear ( ) ;
		// Network errors are swallowed so that they never stop the NPC update below.
		try {
			Net . ProcessPending ( ) ;
			Net . Update ( Bots ) ;
		}
		catch {
		}

		// drain mic results even without NPCs
		if ( Bots . Count == 0 || BoneLib . Player . RigManager == null ) {
			// Without NPCs the queued results are thrown away, so old phrases do not fire later
			// when an NPC appears.
			while ( SpeechListener . Results . TryDequeue ( out _ ) ) {
			}

			return ;
		}

		// Without a head, the world origin stands in as the player position.
		var playerHead = BoneLib . Player . Head != null ? BoneLib . Player . Head . position : Vector3 . zero ;
		try {
			HandleSpeech ( playerHead ) ;
		}
		catch ( Exception e ) {
			LoggerInstance . Warning ( "[Speech] " + e . Message ) ;
		}

		// A missing hand is placed 9999 units away on every axis, so nothing can count as being
		// near it.
		var lh = BoneLib . Player . LeftHand != null ? BoneLib . Player . LeftHand . transform . position : Vector3 . one * 9999f ;
		var rh = BoneLib . Player . RightHand != null ? BoneLib . Player . RightHand . transform . position : Vector3 . one * 9999f ;

		// is the player holding a gun?
		var gunHeld = false ;
		var aimDir = Vector3 . forward ;
		var aimPos = playerHead ;
		// both hands – the gun can be in either one, and the aim is the barrel of that gun
		foreach ( var checkHand in new [ ] { BoneLib . Player . RightHand , BoneLib . Player . LeftHand } ) {
			if ( checkHand == null )
				continue ;
			Gun gunInHand = null ;
			try {
				gunInHand = BoneLib . Player . GetComponentInHand<Gun> ( checkHand ) ;
			}
			catch {
			}

			if ( gunInHand == null )
				continue ;
			gunHeld = true ;
			var barrel = gunInHand . firePointTransform != null ? gunInHand . firePointTransform : gunInHand . transform ;
			aimDir = barrel . forward ;
			aimPos = barrel . position ;
			break ;
		}

		// Walks backwards so RemoveAt can drop destroyed bots without skipping the next one.
		for ( var i = Bots . Count - 1 ; i >= 0 ; i -- ) {
			var b = Bots [ i ] ;
			if ( b . Rig == null ) {
				Bots . RemoveAt ( i ) ;
				continue ;
			}

			try {
				b . Tick ( playerHead , gunHeld , aimDir , aimPos , lh , rh ) ;
			}
			catch ( Exception ex ) {
				// Only the first five tick exceptions of each bot are logged; later ones are
				// counted and swallowed.
				if ( b . ErrorCount ++ < 5 )
					LoggerInstance . Warning ( $"[Bot] tick ({b.AvatarTitle}): {ex}" ) ;
			}
		}

		// let nearby NPCs talk to each other
		if ( Settings . NpcChat . Value && Bots . Count > 1 && Time . time > _nextChatCheck ) {
			_nextChatCheck = Time . time + 1f ;
			try {
				BotNpc . TryConversations ( Bots , playerHead ) ;
			}
			catch {
			}
		}
	}

	/// <summary>
	/// Uses the same filters as target selection in HandleSpeech: live, ready NPCs with a rig,
	/// either listening or closer than ListenDistance.
	/// </summary>
	static bool AnyNpcNear ( ) {
		if ( Bots . Count == 0 || BoneLib . Player . Head == null )
			return false ;
		var head = BoneLib . Player . Head . position ;
		foreach ( var b in Bots ) {
			if ( b . Rig == null || ! b . Ready || b . Dead )
				continue ;
			if ( b . IsListening || Vector3 . Distance ( b . HeadPos , head ) < Settings . ListenDistance )
				return true ;
		}

		return false ;
	}

	// player grabbed something – if it is one of our bots, react
	void OnGrab ( GameObject obj , Hand hand ) {
		if ( obj == null || Bots . Count == 0 )
			return ;
		try {
			var rm = obj . GetComponentInParent<RigManager> ( ) ;
			FindBot ( rm ) ? . OnTouched ( ) ;
		}
		catch {
		}
	}

	// =======================================================================
	// MENU
	// =======================================================================
	void BuildMenu ( ) {
		// Builds the whole menu once at init. Most buttons run their action through Safe, so an
		// exception is logged and shown instead of escaping into the menu.
		_root = Page . Root . CreatePage ( "NPC" , new Color ( 1f , 0.75f , 0.25f ) , maxElements : 0 , autoSave : true ) ;
		_root . CreateFunction ( "Spawn NPC" , Color . green , ( ) => {
			try {
				SpawnCurrentAvatar ( ) ;
			}
			catch ( Exception ex ) {
				LoggerInstance . Error ( "[Spawn] " + ex ) ;
				Notify ( "Spawn error (see log)" , NotificationType . Error ) ;
			}
		} ) ;
		_root . CreateEnum ( "NPC Type" , Color . yellow , Settings . Preset . Value , v => {
			// The menu passes the enum value back untyped, so it is cast to NpcPreset before
			// saving.
			Settings . Preset . Value = (NpcPreset) v ;
			Settings . Save ( ) ;
		} ) ;

		// --- manage: grab / fix NPCs that wandered off ---
		var m = _root . CreatePage ( "Manage NPCs" , new Color ( 1f , 0.6f , 0.3f ) , maxElements : 0 , autoSave : true ) ;
		m . CreateFunction ( "Bring All NPCs Here" , Color . cyan , ( ) => Safe ( BringAllHere ) ) ;
		m . CreateFunction ( "Revive All NPCs" , Color . green , ( ) => Safe ( ReviveAll ) ) ;
		m . CreateFunction ( "Kill All NPCs" , new Color ( 1f , 0.4f , 0.4f ) , ( ) => Safe ( KillAll ) ) ;
		m . CreateFunction ( "Remove All NPCs" , Color . red , ( ) => Safe ( RemoveAll ) ) ;

		// --- saved NPCs: spawn where they started, auto-respawn on level load ---
		var sp = _root . CreatePage ( "Saved NPCs" , new Color ( 0.6f , 1f , 0.6f ) , maxElements : 0 , autoSave : true ) ;
		sp . CreateFunction ( "Save NPCs In This Level" , Color . green , ( ) => Safe ( SaveNpcsHere ) ) ;
		sp . CreateFunction ( "Spawn Saved NPCs" , Color . cyan , ( ) => Safe ( ( ) => SpawnSavedNpcs ( true ) ) ) ;
		sp . CreateBool ( "Auto Spawn On Level Load" , Color . yellow , Settings . AutoSpawnSaved . Value , v => {
			Settings . AutoSpawnSaved . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		sp . CreateFunction ( "Delete Saved NPCs (this level)" , Color . red , ( ) => {
			Menu . DisplayDialog ( "Delete saved NPCs?" , "Removes the saved NPC list for this level." , null , ( ) => {
				// Deleting is done by saving an empty list for the current level.
				SavedNpcs . Save ( _levelBarcode , new List<SavedNpcs . Entry> ( ) ) ;
				Notify ( "Saved NPCs deleted" , NotificationType . Information ) ;
			} ) ;
		} ) ;

		_voicePage = _root . CreatePage ( "Voice Lines" , Color . cyan , maxElements : 0 , autoSave : true ) ;
		_voicePage . CreateFunction ( "Current Avatar" , Color . green , OpenCurrentAvatarPage ) ;
		_allAvatarsPage = _voicePage . CreatePage ( "All Avatars" , Color . cyan , maxElements : 10 , autoSave : true ) ;
		// Placeholder that BuildAllAvatarsPage removes once the warehouse is ready.
		_allAvatarsPage . CreateFunction ( "Loading..." , Color . gray , ( ) => { } ) ;

		FunctionElement mic = null ;
		// The element is assigned before it can be clicked, so the handler can rename its own
		// button after switching the microphone.
		mic = _voicePage . CreateFunction ( "Microphone: " + MicLabel ( ) , Color . white , ( ) => {
			NextMicrophone ( ) ;
			mic . ElementName = "Microphone: " + MicLabel ( ) ;
		} ) ;

		FunctionElement defEl = null ;
		// Example with avatars [A, B] that have lines: none gives FindIndex -1, so cur 0 selects
		// A; A gives 1 and selects B; B gives 2, which is at least Count, so the default goes back
		// to none. The choice is stored as "barcode|title" and ApplyDefaultVoice parses it.
		defEl = _voicePage . CreateFunction ( "Default Voice: " + DefaultVoiceLabel ( ) , Color . cyan , ( ) => Safe ( ( ) => {
			// cycle: nobody -> every avatar with own lines (sorted) -> next ...
			var avatars = VoiceLibrary . AvatarsWithLines ( ) ;
			var cur = avatars . FindIndex ( a => a . Barcode == VoiceLibrary . DefaultVoiceBarcode ) + 1 ;
			Settings . DefaultVoice . Value = cur >= avatars . Count ? "" : avatars [ cur ] . Barcode + "|" + avatars [ cur ] . Title ;
			Settings . Save ( ) ;
			ApplyDefaultVoice ( ) ;
			defEl . ElementName = "Default Voice: " + DefaultVoiceLabel ( ) ;
			Notify ( "NPCs without own lines use: " + DefaultVoiceLabel ( ) , NotificationType . Information ) ;
		} ) ) ;
		// The arguments are the start value, the step, the minimum and the maximum; the value is
		// saved on every change.
		_voicePage . CreateFloat ( "Pause Between Lines (s)" , Color . white , Settings . LineGap . Value , 1f , 0f , 60f , v => {
			Settings . LineGap . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		_voicePage . CreateFloat ( "Small Talk Every Min (s)" , Color . white , Settings . SmallTalkMin . Value , 1f , 2f , 300f , v => {
			Settings . SmallTalkMin . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		_voicePage . CreateFloat ( "Small Talk Every Max (s)" , Color . white , Settings . SmallTalkMax . Value , 1f , 3f , 600f , v => {
			Settings . SmallTalkMax . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		_voicePage . CreateFunction ( "DELETE ALL VOICE LINES" , Color . red , ( ) => {
			Menu . DisplayDialog ( "Delete ALL voice lines?" , "Deletes every recording of every avatar. This cannot be undone!" , null , ( ) => {
				// The cached avatar pages are forgotten, so the next open builds them again from
				// the now empty library.
				var n = VoiceLibrary . DeleteAll ( ) ;
				_avatarPages . Clear ( ) ;
				Notify ( $"Deleted {n} voice lines" , NotificationType . Warning ) ;
			} ) ;
		} ) ;
		// Steps of 5 between 5 and 60 seconds; the recorder limit changes at once, not only at the
		// next recording.
		_voicePage . CreateInt ( "Max Recording (s)" , Color . white , Settings . MaxRecordSeconds . Value , 5 , 5 , 60 , v => {
			Settings . MaxRecordSeconds . Value = v ;
			Recorder . MaxSeconds = v ;
			Settings . Save ( ) ;
		} ) ;
		_voicePage . CreateFunction ( "Reload Files From Disk" , Color . yellow , ( ) => {
			// Reloads every avatar that has an open page and every avatar used by a spawned NPC; a
			// barcode found in both lists is reloaded twice.
			foreach ( var b in _avatarPages . Keys . ToList ( ) )
				VoiceLibrary . Reload ( b ) ;
			foreach ( var bot in Bots )
				VoiceLibrary . Reload ( bot . AvatarBarcode ) ;
			Notify ( "Voice lines reloaded" , NotificationType . Information ) ;
		} ) ;

		// wander route: where NPCs walk
		var nav = _root . CreatePage ( "Wander Points" , Color . magenta , maxElements : 0 , autoSave : true ) ;
		nav . CreateFunction ( "Add Point Where I Stand" , Color . green , ( ) => {
			if ( BoneLib . Player . RigManager == null )
				return ;
			// The point is taken at the player's feet, not at the head.
			WanderPoints . Add ( BoneLib . Player . RigManager . physicsRig . feet . transform . position ) ;
			Notify ( $"Wander point added ({WanderPoints.Count})" , NotificationType . Success ) ;
		} ) ;
		nav . CreateFunction ( "Check Ground Under Me" , Color . cyan , ( ) => {
			if ( BoneLib . Player . RigManager == null )
				return ;
			// Describe gathers the ground info under the feet and Classify turns it into a kind;
			// the notification is short and the log holds the details.
			var info = Sidewalk . Describe ( BoneLib . Player . RigManager . physicsRig . feet . transform . position ) ;
			var kind = Sidewalk . Classify ( info ) ;
			LoggerInstance . Msg ( $"[Ground] {kind}: {info}" ) ;
			Notify ( $"Ground: {kind} (details in log)" , NotificationType . Information ) ;
		} ) ;
		nav . CreateBool ( "Pedestrians Avoid Roads" , Color . white , Settings . AvoidRoads . Value , v => {
			Settings . AvoidRoads . Value = v ;
			Settings . Save ( ) ;
		} ) ;

		nav . CreateFunction ( "Clear Points (this level)" , Color . red , ( ) => {
			WanderPoints . Clear ( ) ;
			Notify ( "Wander points cleared" , NotificationType . Information ) ;
		} ) ;

		// --- voice commands: NPCs react to spoken words ---
		var vc = _root . CreatePage ( "Voice Commands" , new Color ( 1f , 0.85f , 0.4f ) , maxElements : 0 , autoSave : true ) ;
		vc . CreateBool ( "NPCs Hear Me" , Color . green , Settings . VoiceCommands . Value , v => {
			Settings . VoiceCommands . Value = v ;
			Settings . Save ( ) ;
			// Switching on restarts recognition with the current quality, mic and language;
			// switching off stops it.
			if ( v )
				RestartSpeech ( ) ;
			else
				SpeechListener . Stop ( ) ;
		} ) ;
		vc . CreateFunction ( "Status" , Color . cyan , ( ) => Notify ( "Speech: " + SpeechListener . Status , NotificationType . Information ) ) ;
		vc . CreateFunction ( "Download Speech Engine" , Color . yellow , ( ) => {
			// Installation is checked for the selected quality only, so switching quality can
			// require another download.
			if ( SpeechListener . Installed ( Settings . SpeechQualityPref . Value ) ) {
				Notify ( "Already installed" , NotificationType . Information ) ;
				return ;
			}

			if ( SpeechListener . Downloading ) {
				Notify ( SpeechListener . Status , NotificationType . Information ) ;
				return ;
			}

			var size = Settings . SpeechQualityPref . Value == SpeechQuality . Best ? "~200 MB" : "~70 MB" ;
			Menu . DisplayDialog ( "Download Whisper?" , "Downloads the offline speech recognition (" + size + ") from GitHub + HuggingFace into UserData/NPCVoiceLines/_Whisper. Only once." , null , ( ) => {
				Notify ( "Downloading... (check Status)" , NotificationType . Information ) ;
				// The callback only sets the flag; OnUpdate shows the result and restarts speech.
				SpeechListener . Download ( Settings . SpeechQualityPref . Value , ok => _speechDownloadDone = ok ? 1 : 2 ) ;
			} ) ;
		} ) ;
		// Quality and language only take effect through a restart, so one is requested when voice
		// commands are on.
		vc . CreateEnum ( "Quality" , Color . white , Settings . SpeechQualityPref . Value , v => {
			Settings . SpeechQualityPref . Value = (SpeechQuality) v ;
			Settings . Save ( ) ;
			if ( Settings . VoiceCommands . Value )
				RestartSpeech ( ) ;
		} ) ;
		vc . CreateEnum ( "Language" , Color . white , Settings . SpeechLang . Value , v => {
			Settings . SpeechLang . Value = (SpeechLanguage) v ;
			Settings . Save ( ) ;
			if ( Settings . VoiceCommands . Value )
				RestartSpeech ( ) ;
		} ) ;
		FunctionElement micEl = null ;
		micEl = vc . CreateFunction ( "Mic: " + ShortName ( Settings . ListenMic . Value ) , Color . white , ( ) => {
			// cycle: Windows Default -> each microphone -> back to start
			var devices = WaveIn . DeviceNames ( ) ;
			// Index 0 of the device list is stored as an empty string. Example with devices [D0,
			// M1, M2]: an empty setting maps to index 0 and moves to M1; M2 wraps to 0 and back to
			// empty. A saved name that is no longer listed maps to 0 as well.
			var cur = Math . Max ( 0 , devices . IndexOf ( string . IsNullOrEmpty ( Settings . ListenMic . Value ) ? devices [ 0 ] : Settings . ListenMic . Value ) ) ;
			cur = (cur + 1) % devices . Count ;
			Settings . ListenMic . Value = cur == 0 ? "" : devices [ cur ] ;
			Settings . Save ( ) ;
			micEl . ElementName = "Mic: " + ShortName ( Settings . ListenMic . Value ) ;
			if ( Settings . VoiceCommands . Value )
				RestartSpeech ( ) ;
		} ) ;
		vc . CreateFloat ( "Mic Sensitivity" , Color . white , Settings . MicSensitivity . Value , 0.1f , 0.3f , 4f , v => {
			Settings . MicSensitivity . Value = v ;
			Settings . Save ( ) ;
			// Sensitivity is applied to the listener at once, without a restart.
			SpeechListener . Sensitivity = v ;
		} ) ;
		vc . CreateFunction ( "What Did It Hear Last?" , Color . cyan , ( ) => Notify ( string . IsNullOrEmpty ( SpeechListener . LastText ) ? "nothing yet" : "\"" + SpeechListener . LastText + "\"" , NotificationType . Information ) ) ;
		// The level is shown as a whole percentage, truncated rather than rounded.
		vc . CreateFunction ( "Mic Level Now" , Color . white , ( ) => Notify ( $"Mic level: {(int)(SpeechListener.Level * 100)}% (talk and press again)" , NotificationType . Information ) ) ;
		vc . CreateBool ( "Show What I Said" , Color . white , Settings . ShowHeard . Value , v => {
			Settings . ShowHeard . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		vc . CreateFunction ( "Where Are The Phrases?" , Color . white , ( ) => {
			// Logs the full paths of both phrase files; the notification only shows the folder
			// pattern.
			LoggerInstance . Msg ( "Phrase files: " + SpeechListener . PhraseFileDe + " / " + SpeechListener . PhraseFileEn ) ;
			Notify ( "UserData/NPCVoiceLines/_SpeechPhrases_*.txt" , NotificationType . Information ) ;
		} ) ;

		// multiplayer players around you (optional)
		_root . CreateFunction ( "Network Status" , Color . white , ( ) => {
			// Shows whether the network layer is missing, offline or connected, with its stats
			// summary when connected.
			var s = ! Net . Available ? "Fusion not installed" : ! Net . Online ? "not in a lobby" : Net . Stats . Summary ( ) ;
			LoggerInstance . Msg ( "[Net] " + s ) ;
			Notify ( s , NotificationType . Information ) ;
		} ) ;

		var p = _root . CreatePage ( "Settings" , Color . gray , maxElements : 0 , autoSave : true ) ;
		p . CreateFloat ( "Idle Animation Min (s)" , Color . white , Settings . IdleAnimMin . Value , 10f , 10f , 600f , v => {
			Settings . IdleAnimMin . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Idle Animation Max (s)" , Color . white , Settings . IdleAnimMax . Value , 10f , 20f , 900f , v => {
			Settings . IdleAnimMax . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Voice Volume" , Color . white , Settings . VoiceVolume . Value , 0.1f , 0.1f , 2f , v => {
			Settings . VoiceVolume . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Greet Again After (min, 0=never)" , Color . white , Settings . GreetAgainMinutes . Value , 1f , 0f , 60f , v => {
			Settings . GreetAgainMinutes . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Listen After Touch (s)" , Color . white , Settings . ListenSeconds . Value , 1f , 2f , 30f , v => {
			Settings . ListenSeconds . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Look At Me Distance (m)" , Color . white , Settings . LookDistance . Value , 0.5f , 1f , 20f , v => {
			Settings . LookDistance . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Greet Distance (m)" , Color . white , Settings . GreetDistance . Value , 0.5f , 1f , 15f , v => {
			Settings . GreetDistance . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "Small Talk Distance (m)" , Color . white , Settings . TalkDistance . Value , 0.5f , 1f , 20f , v => {
			Settings . TalkDistance . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateFloat ( "NPC Toughness" , Color . white , Settings . Toughness . Value , 0.25f , 0.25f , 10f , v => {
			Settings . Toughness . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		// Allows 1 to 12; the limit applies only to this player's own NPCs.
		p . CreateInt ( "Max NPCs (more = laggy)" , Color . white , Settings . MaxNpcs . Value , 1 , 1 , 12 , v => {
			Settings . MaxNpcs . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateBool ( "NPCs Talk To Each Other" , Color . white , Settings . NpcChat . Value , v => {
			Settings . NpcChat . Value = v ;
			Settings . Save ( ) ;
		} ) ;
		p . CreateBool ( "Debug Log" , Color . white , Settings . DebugLog . Value , v => {
			Settings . DebugLog . Value = v ;
			Settings . Save ( ) ;
		} ) ;
	}

	// --- built-in phrases the speech recognition listens for -------------
	// Holt die eingebauten Begriffe eines Themas; eigene Begriffe kommen in die Datei (Menu: "Where Are The Phrases?")
	static List<string> PhrasesFor ( string topic ) {
		const string germanPhrases =
			@"# Topic|phrase|phrase|...   (you can add your own phrases, then restart Voice Commands)
Hello|hallo|hi|hey|guten tag|guten morgen|guten abend|servus|moin|grüß dich|na du
HowAreYou|wie gehts|wie geht es dir|wie gehts dir|alles gut|alles klar bei dir|was geht
Insult|du bist dumm|du idiot|halt die klappe|du bist hässlich|du nervst|verschwinde|du opfer|du depp
Sad|ich bin traurig|mir geht es schlecht|ich bin so traurig|ich muss weinen|mir gehts nicht gut|ich fühle mich schlecht
Goodbye|tschüss|tschau|bis dann|auf wiedersehen|bis später|ciao|man sieht sich
Thanks|danke|danke schön|vielen dank|dankeschön|merci
Compliment|du siehst gut aus|du bist cool|du bist nett|schönes outfit|du bist toll
Joke|erzähl einen witz|erzähl mir einen witz|sag was lustiges|mach einen witz
Name|wie heißt du|wer bist du|was ist dein name
Sorry|entschuldigung|tut mir leid|sorry|verzeihung
Order|das hier bitte|ich hätte gerne das|ich nehme das|einmal das bitte|ich möchte das kaufen|ich will das kaufen
Price|was kostet das|wie viel kostet das|wie teuer ist das|was kostet das hier
Help|kannst du mir helfen|hilf mir|ich brauche hilfe|hilfe
Dance|tanz|tanz mal|kannst du tanzen|lass uns tanzen
Love|ich liebe dich|ich mag dich|du bist mein freund
Hungry|ich habe hunger|ich hab hunger|was gibt es zu essen|hast du was zu essen
HandsUp|hände hoch|überfall|keine bewegung|stehen bleiben
FollowMe|folge mir|komm mit|komm her|mitkommen
Stay|warte hier|bleib hier|bleib stehen|warte
" ;
		const string englishPhrases =
			@"# Topic|phrase|phrase|...   (you can add your own phrases, then restart Voice Commands)
Hello|hello|hi|hey|good morning|good evening|what's up|howdy
HowAreYou|how are you|how are you doing|you okay|how's it going
Insult|you are stupid|you idiot|shut up|you are ugly|go away|you are annoying
Sad|i am sad|i feel bad|i want to cry|i'm sad|i'm not okay
Goodbye|goodbye|bye|see you|see you later|bye bye
Thanks|thanks|thank you|thank you very much|cheers
Compliment|you look good|you are cool|you are nice|nice outfit
Joke|tell me a joke|tell a joke|say something funny
Name|what is your name|who are you|what's your name
Sorry|sorry|i'm sorry|excuse me|my bad
Order|this one please|i would like this|i'll take this|i want to buy this
Price|how much is this|how much does it cost|what does it cost
Help|can you help me|help me|i need help|help
Dance|dance|can you dance|let's dance
Love|i love you|i like you|you are my friend
Hungry|i am hungry|i'm hungry|do you have food
HandsUp|hands up|freeze|don't move
FollowMe|follow me|come with me|come here
Stay|wait here|stay here|stop|wait
" ;
		var res = new List<string> ( ) ;
		try {
			var de = Settings . SpeechLang . Value == SpeechLanguage . German || Settings . SpeechLang . Value == SpeechLanguage . Auto && CultureInfo . InstalledUICulture . TwoLetterISOLanguageName == "de" ;
			var file = de ? SpeechListener . PhraseFileDe : SpeechListener . PhraseFileEn ;
			var text = File . Exists ( file ) ? File . ReadAllText ( file ) : (de ? germanPhrases : englishPhrases) ;
			foreach ( var raw in text . Split ( '\n' ) ) {
				var line = raw . Trim ( ) ;
				if ( line . StartsWith ( "#" ) )
					continue ;
				var parts = line . Split ( '|' ) ;
				if ( parts . Length > 1 && parts [ 0 ] . Trim ( ) == topic ) {
					for ( var i = 1 ; i < parts . Length ; i ++ )
						if ( parts [ i ] . Trim ( ) . Length > 0 )
							res . Add ( parts [ i ] . Trim ( ) ) ;
				}
			}
		}
		catch {
		}

		return res ;
	}

	/// <summary>
	/// Shows which voice an avatar plays: its own recordings, or the title of the avatar it is
	/// linked to.
	/// </summary>
	static string VoiceLabel ( string barcode ) {
		var link = VoiceLibrary . GetLink ( barcode ) ;
		return link == null ? "own recordings" : "voice of " + link . Value . Title ;
	}

	// read default voice setting; empty barcode = no default
	static void ApplyDefaultVoice ( ) {
		// Needs exactly two parts. "abc|Bob" sets the barcode to abc and the title to Bob; an
		// empty value, or a title that itself contains "|", leaves both empty, which means no
		// default voice.
		var parts = (Settings . DefaultVoice . Value ?? "") . Split ( '|' ) ;
		VoiceLibrary . DefaultVoiceBarcode = parts . Length == 2 ? parts [ 0 ] : "" ;
		VoiceLibrary . DefaultVoiceTitle = parts . Length == 2 ? parts [ 1 ] : "" ;
	}

	static string DefaultVoiceLabel ( ) =>
		string . IsNullOrEmpty ( VoiceLibrary . DefaultVoiceBarcode ) ? "none" : VoiceLibrary . DefaultVoiceTitle ;

	/// <summary>
	/// Names longer than 24 characters are cut to 24 and get "..." added; an empty name means the
	/// system default device.
	/// </summary>
	static string ShortName ( string n ) =>
		string . IsNullOrEmpty ( n ) ? "Windows Default" : (n . Length <= 24 ? n : n . Substring ( 0 , 24 ) + "...") ;

	/// <summary>
	/// Order matters: quality and mic are configured first and sensitivity set next, then a restart
	/// in the chosen language is requested.
	/// </summary>
	void RestartSpeech ( ) {
		SpeechListener . Configure ( Settings . SpeechQualityPref . Value , Settings . ListenMic . Value ) ;
		SpeechListener . Sensitivity = Settings . MicSensitivity . Value ;
		SpeechListener . RequestRestart ( Settings . SpeechLang . Value ) ;
	}

	// 0 = nothing, 1 = download finished, 2 = download failed (set from the download thread)
	static int _speechDownloadDone ;

	/// <summary>
	/// Wraps menu actions so an exception is logged and shown as a notification instead of escaping
	/// the button handler.
	/// </summary>
	void Safe ( Action a ) {
		try {
			a ( ) ;
		}
		catch ( Exception ex ) {
			LoggerInstance . Error ( "[Menu] " + ex ) ;
			Notify ( "Error (see log)" , NotificationType . Error ) ;
		}
	}

	/// <summary>
	/// Same shortening as ShortName but at 22 characters, for the recording microphone.
	/// </summary>
	static string MicLabel ( ) {
		var n = Recorder . SelectedDevice ;
		return string . IsNullOrEmpty ( n ) ? "Default" : (n . Length <= 22 ? n : n . Substring ( 0 , 22 ) + "...") ;
	}

	/// <summary>
	/// The empty string in front stands for the default device. Example with devices [M1, M2]:
	/// default moves to M1, M1 to M2, and M2 back to default. A saved device that is no longer
	/// present gives IndexOf -1 and moves to the default.
	/// </summary>
	void NextMicrophone ( ) {
		var devs = Recorder . Devices ;
		var all = new List<string> { "" } ;
		all . AddRange ( devs ) ;
		var i = all . IndexOf ( Recorder . SelectedDevice ) ;
		i = (i + 1) % all . Count ;
		Recorder . SelectedDevice = all [ i ] ;
		Settings . Microphone . Value = all [ i ] ;
		Settings . Save ( ) ;
	}

	// --- list ALL installed avatars, not just your own ---
	void BuildAllAvatarsPage ( ) {
		// Removes the "Loading..." placeholder, or an older list if the warehouse becomes ready
		// again.
		_allAvatarsPage . RemoveAll ( ) ;
		var crates = new List<AvatarCrate> ( ) ;
		foreach ( var c in AssetWarehouse . Instance . GetCrates<AvatarCrate> ( ) ) {
			if ( c != null && ! c . Redacted )
				crates . Add ( c ) ;
		}

		// Sorted by title. bc and title are copied inside each iteration so every button opens its
		// own avatar.
		foreach ( var c in crates . OrderBy ( a => a . Title ) ) {
			var bc = c . Barcode . ID ;
			var title = c . Title ;
			_allAvatarsPage . CreateFunction ( title , Color . white , ( ) => OpenAvatarPage ( bc , title ) ) ;
		}
	}

	void OpenCurrentAvatarPage ( ) {
		try {
			// A missing rig or crate throws here, and the catch turns that into a notification.
			var crate = BoneLib . Player . RigManager . AvatarCrate . Crate ;
			OpenAvatarPage ( crate . Barcode . ID , crate . Title ) ;
		}
		catch {
			Notify ( "Could not read your avatar" , NotificationType . Error ) ;
		}
	}

	/// <summary>
	/// Builds the page for an avatar once and caches it by barcode, so every NPC with that avatar
	/// shares the same voice settings; later calls just reopen the cached page.
	/// </summary>
	void OpenAvatarPage ( string barcode , string title ) {
		// shared branch: every NPC using this avatar changes voices live
		if ( ! _avatarPages . TryGetValue ( barcode , out var page ) ) {
			// page name must be unique inside "Voice Lines"
			var pageName = title ;
			// Avatars with the same title get trailing spaces added until the name is free; for
			// example a second "Guard" becomes "Guard ".
			while ( _voicePage . TryGetChildPage ( pageName , out _ ) )
				pageName += " " ;
			page = _voicePage . CreatePage ( pageName , Color . cyan , maxElements : 0 , autoSave : false ) ;
			_avatarPages [ barcode ] = page ;
			page . CreateFunction ( "Spawn As NPC" , Color . green , ( ) => Safe ( ( ) => SpawnInFront ( barcode , title ) ) ) ;

			// choose which avatar's voice this one uses
			FunctionElement voiceEl = null ;
			// Example with the other avatars [A, B] that have lines: own recordings gives i -1 and
			// then 0, linking A; A links B; B gives 2, which is at least Count, so the link is
			// cleared and the avatar uses its own recordings again. The avatar itself is never
			// offered.
			voiceEl = page . CreateFunction ( "Voice: " + VoiceLabel ( barcode ) , Color . cyan , ( ) => Safe ( ( ) => {
				// cycle through the other avatars that have lines, then back to own recordings
				var avatars = VoiceLibrary . AvatarsWithLines ( ) . Where ( a => a . Barcode != barcode ) . ToList ( ) ;
				var cur = VoiceLibrary . GetLink ( barcode ) ;
				var i = cur == null ? - 1 : avatars . FindIndex ( a => a . Barcode == cur . Value . Barcode ) ;
				i ++ ;
				if ( i >= avatars . Count )
					VoiceLibrary . SetLink ( barcode , null , null ) ;
				else
					VoiceLibrary . SetLink ( barcode , avatars [ i ] . Barcode , avatars [ i ] . Title ) ;
				voiceEl . ElementName = "Voice: " + VoiceLabel ( barcode ) ;
				Notify ( title + " now uses: " + VoiceLabel ( barcode ) , NotificationType . Information ) ;
			} ) ) ;

			page . CreateFunction ( "Delete All Lines Of " + title , Color . red , ( ) => {
				Menu . DisplayDialog ( "Delete voice lines?" , "Deletes all recordings of " + title + ". This cannot be undone!" , null , ( ) => {
					var n = VoiceLibrary . DeleteAll ( barcode , title ) ;
					// The cached page is dropped so the next open rebuilds it empty, and the menu
					// goes back to Voice Lines.
					_avatarPages . Remove ( barcode ) ;
					Notify ( $"Deleted {n} voice lines of {title}" , NotificationType . Warning ) ;
					Menu . OpenPage ( _voicePage ) ;
				} ) ;
			} ) ;

			// ANSWERS sit under one parent page (they clutter the avatar menu)
			Page answers = null ;
			foreach ( VoiceCategory cat in Enum . GetValues ( typeof ( VoiceCategory ) ) ) {
				if ( CategoryInfo . IsAnswer ( cat ) ) {
					if ( answers == null )
						answers = page . CreatePage ( "Answers (when you talk)" , new Color ( 1f , 0.85f , 0.4f ) , 10 , true ) ;
					var ap = answers . CreatePage ( CategoryInfo . Topic ( cat ) , new Color ( 1f , 0.85f , 0.4f ) , maxElements : 12 , autoSave : true ) ;
					FillCategoryPage ( ap , barcode , title , cat ) ;
				}
				else {
					var cp = page . CreatePage ( cat . ToString ( ) , CategoryColor ( cat ) , maxElements : 12 , autoSave : true ) ;
					FillCategoryPage ( cp , barcode , title , cat ) ;
				}
			}
		}

		Menu . OpenPage ( page ) ;
	}

	/// <summary>
	/// Categories without a listed color, such as answer topics, are gray.
	/// </summary>
	static Color CategoryColor ( VoiceCategory c ) => c switch {
		VoiceCategory . Greeting => Color . green ,
		VoiceCategory . SmallTalk => Color . cyan ,
		VoiceCategory . Fear => Color . yellow ,
		VoiceCategory . Pain => new Color ( 1f , 0.5f , 0.2f ) ,
		VoiceCategory . Hurt => Color . red ,
		_ => Color . gray ,
	} ;

	/// <summary>
	/// Rebuilds the page from scratch. The record button shows "Stop" only on the page that started
	/// the recording, but pressing it on any page while recording stops that recording. Answer
	/// categories also show the phrases that trigger them: the first three on the button and up to
	/// eight in the notification.
	/// </summary>
	void FillCategoryPage ( Page page , string barcode , string title , VoiceCategory cat ) {
		page . RemoveAll ( ) ;
		var recording = Recorder . IsRecording && _recPage == page ;
		page . CreateFunction ( recording ? "Stop & Save Recording" : "Add Voice Line (Record)" , recording ? Color . red : Color . green , ( ) => {
			if ( Recorder . IsRecording )
				StopRecording ( ) ;
			else
				StartRecording ( page , barcode , title , cat ) ;
		} ) ;

		var lines = VoiceLibrary . GetLines ( barcode , title , cat ) ;
		if ( CategoryInfo . IsAnswer ( cat ) ) {
			var say = PhrasesFor ( CategoryInfo . Topic ( cat ) ) ;
			page . CreateFunction ( "You can say: " + (say . Count > 0 ? string . Join ( ", " , say . Take ( 3 ) ) : "(see phrase file)") , Color . gray , ( ) => {
				Notify ( "Say: " + string . Join ( ", " , say . Take ( 8 ) ) , NotificationType . Information ) ;
			} ) ;
		}

		page . CreateFunction ( $"Play Random ({lines.Count})" , Color . white , ( ) => {
			var l = VoiceLibrary . GetRandom ( barcode , title , cat ) ;
			if ( l != null )
				Preview ( l ) ;
		} ) ;
		// Iterates over a copy, and l is copied for each line so every Play or Delete button
		// refers to its own line.
		foreach ( var line in lines . ToList ( ) ) {
			var l = line ;
			page . CreateFunction ( "Play: " + l . Name , Color . white , ( ) => Preview ( l ) ) ;
			page . CreateFunction ( "Delete: " + l . Name , new Color ( 1f , 0.4f , 0.4f ) , ( ) => {
				Menu . DisplayDialog ( "Delete voice line?" , $"{title} / {cat} / {l.Name}" , null , ( ) => {
					VoiceLibrary . Delete ( barcode , title , cat , l ) ;
					RefreshNpcsFor ( barcode ) ;
					// After deleting, the page is rebuilt and reopened so the removed line and the
					// new count show at once.
					FillCategoryPage ( page , barcode , title , cat ) ;
					Menu . OpenPage ( page ) ;
				} ) ;
			} ) ;
		}
	}

	// --- recording with indicator ---
	string _recBarcode , _recTitle ;
	VoiceCategory _recCat ;
	Page _recPage ;

	/// <summary>
	/// Applies the current maximum length and starts the recorder. If it cannot start, nothing is
	/// remembered and the page stays unchanged.
	/// </summary>
	void StartRecording ( Page page , string barcode , string title , VoiceCategory cat ) {
		Recorder . MaxSeconds = Settings . MaxRecordSeconds . Value ;
		if ( ! Recorder . Start ( ) ) {
			Notify ( "No microphone found / could not start" , NotificationType . Error ) ;
			return ;
		}

		_recPage = page ;
		_recBarcode = barcode ;
		_recTitle = title ;
		_recCat = cat ;
		Notify ( $"Recording... ({Recorder.MaxSeconds}s max) press Stop when done" , NotificationType . Information ) ;
		// re-render the page so the button now says "Stop"
		FillCategoryPage ( page , barcode , title , cat ) ;
		Menu . OpenPage ( page ) ;
	}

	/// <summary>
	/// Runs from the button or from OnUpdate when the time limit is reached. A null result means
	/// nothing usable was captured. Duration example: 96000 samples with 2 channels at 48000 Hz
	/// gives 96000/(2*48000) = 1.0 s. The page is always rebuilt but only reopened when it is the
	/// page currently shown, so an automatic stop does not take over the menu.
	/// </summary>
	void StopRecording ( ) {
		var samples = Recorder . Stop ( out var ch , out var hz ) ;
		var page = _recPage ;
		_recPage = null ;
		if ( samples == null ) {
			Notify ( "Nothing recorded (too quiet or too short)" , NotificationType . Warning ) ;
		}
		else {
			var line = VoiceLibrary . SaveNew ( _recBarcode , _recTitle , _recCat , samples , ch , hz ) ;
			if ( line != null ) {
				Notify ( $"Saved {line.Name} ({(float)samples.Length / (ch * hz):0.0}s)" , NotificationType . Success ) ;
				RefreshNpcsFor ( _recBarcode ) ;
			}
		}

		if ( page != null ) {
			FillCategoryPage ( page , _recBarcode , _recTitle , _recCat ) ;
			if ( Menu . CurrentPage == page )
				Menu . OpenPage ( page ) ;
		}
	}

	// Nothing to re-assign anymore: NPCs read their voice from a shared link on
	// every play. Kept as a hook in case NPCs ever cache voice data again.
	void RefreshNpcsFor ( string barcode ) {
	}

	/// <summary>
	/// Plays a line without spatial sound on the UI mixer group when it is available. Any running
	/// preview is stopped first so previews never overlap, and the volume is read from the settings
	/// on each play.
	/// </summary>
	void Preview ( VoiceLine line ) {
		if ( line ? . Clip == null || BoneLib . Player . Head == null )
			return ;
		if ( _previewSource == null ) {
			var go = new GameObject ( "NpcVoiceMod_Preview" ) ;
			UnityEngine . Object . DontDestroyOnLoad ( go ) ;
			_previewSource = go . AddComponent<AudioSource> ( ) ;
			_previewSource . spatialBlend = 0f ;
			try {
				_previewSource . outputAudioMixerGroup = Audio3dManager . ui ;
			}
			catch {
			}
		}

		_previewSource . Stop ( ) ;
		_previewSource . volume = Settings . VoiceVolume . Value ;
		_previewSource . clip = line . Clip ;
		_previewSource . Play ( ) ;
	}

	/// <summary>
	/// Static so callbacks and other classes can use it. If the notifier throws, the message goes
	/// to the log instead.
	/// </summary>
	public static void Notify ( string msg , NotificationType type ) {
		try {
			Notifier . Send ( new Notification { Title = "NPC" , Message = msg , Type = type , PopupLength = 2.5f , ShowTitleOnPopup = true } ) ;
		}
		catch {
			MelonLogger . Msg ( msg ) ;
		}
	}
}
