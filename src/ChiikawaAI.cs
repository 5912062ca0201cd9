/*
 * Drives three small creature variants from one enemy class, selected by the character field. The
 * network owner runs the decision logic in DoAIInterval and changes the shared behaviour state
 * index, while Update runs on every client: it times each state, picks the animation and deals
 * attack damage to the local player. Chiikawa leads the nearest player to the most valuable
 * reachable scrap and flees when hit, Usagi chases players it sees, and Hachiware hides and
 * reappears behind one player, handing ownership to that player's client. On death the server
 * spawns the matching plush from PlushDrops.
 */
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;
using Unity.Netcode;
using System.Collections;
using System.Linq;

namespace ChiikawaCompany {
    public sealed class ChiikawaAI : EnemyAI {
        public enum Character { Chiikawa, Hachiware, Usagi }
        /// <summary>
        /// The same four indices mean different things per variant: for Chiikawa, Angry means it
        /// has reached the scrap it is guiding to and Chase means fleeing; for Hachiware, Friendly
        /// means hidden and Angry means visible and waiting to be noticed.
        /// </summary>
        enum State { Friendly, Angry, Chase, Attack }

        public Character character;
        /// <summary>
        /// Starts at -1 so the first Update always counts as a state change and resets the timers.
        /// </summary>
        int observedState = -1;
        /// <summary>
        /// stateTime is seconds since the last state change seen by this client's Update;
        /// provokedUntil and hurtUntil are absolute Time.time deadlines.
        /// </summary>
        float stateTime, provokedUntil, hurtUntil;
        bool appliedAttack, playedDeath;
        Vector3 lastPosition;
        float visualSpeed;
        Vector3 lastThreatPosition;
        float lastSeenPlayerTime;
        string playing = "";
        float nextCry;
        /// <summary>
        /// Generated once and shared by every instance, because it is static.
        /// </summary>
        static AudioClip fearCry;
        bool plushDropScheduled;
        /// <summary>
        /// Indexed by the numeric value of Character, so entries must follow the enum order:
        /// Chiikawa, Hachiware, Usagi.
        /// </summary>
        public static Item[] PlushDrops { get; set; } = System.Array.Empty<Item>();

        /// <summary>
        /// When false, only the client that owns a Hachiware, which is its haunted player, sees it.
        /// </summary>
        public static bool HachiwareVisibleToEveryone { get; set; } = true;

        public override void Start() {
            base.Start();
            lastPosition = transform.position;
            // Hachiware never starts the wandering search; it stays hidden until its first haunt.
            if(character == Character.Hachiware) {
                InitializeHaunt();
                return;
            }
            if(IsOwner) StartSearch(transform.position);
        }

        public override void Update() {
            base.Update();
            // Runs before the dead check so visibility and ownership keep updating on every
            // client.
            if(character == Character.Hachiware) UpdateHauntPresentation();
            if(isEnemyDead) {
                if(!playedDeath) {
                    playedDeath = true; Play("Die");
                }
                return;
            }
            // The state index is synced, so each client detects the change itself and restarts
            // stateTime, letting timed effects line up across clients.
            if(observedState != currentBehaviourStateIndex) {
                observedState = currentBehaviourStateIndex;
                stateTime = 0f; appliedAttack = false;
                if(character == Character.Chiikawa && currentBehaviourStateIndex == (int)State.Angry) PlayHappySound();
            }
            stateTime += Time.deltaTime;
            Vector3 delta = transform.position - lastPosition;
            // Speed is measured from movement instead of read from the agent, so it also works on
            // clients that are not moving the agent. The Max keeps a zero-length frame from
            // dividing by zero.
            float measured = delta.magnitude / Mathf.Max(0.001f, Time.deltaTime);
            lastPosition = transform.position;
            // Smoothing factor is deltaTime times 8, about 0.13 at 60 fps, so a warp or jitter
            // only nudges the animation speed.
            visualSpeed = Mathf.Lerp(visualSpeed, measured, Time.deltaTime * 8f);
            var state = (State)currentBehaviourStateIndex;
            // The hit reaction overrides all other animations for 0.5 s after a hit.
            if(Time.time < hurtUntil) Play("Hit");
            else if(state == State.Angry) Play(character == Character.Chiikawa || character == Character.Hachiware ? "Idle" : "Angry");
            else if(state == State.Attack) Play("Attack");
            else if(stunNormalizedTimer > 0f || stunnedIndefinitely > 0) Play("Idle");
            else Play(visualSpeed > 2.4f ? "Run" : visualSpeed > 0.15f ? "Walk" : "Idle");

            // Damage lands once per Attack state, between 0.47 and 0.8 s into it, and not while
            // stunned; Chiikawa never attacks.
            if(character != Character.Chiikawa && state == State.Attack && !appliedAttack && stateTime >= 0.47f && stateTime <= 0.8f && stunNormalizedTimer <= 0f && stunnedIndefinitely <= 0) {
                appliedAttack = true;
                var victim = GameNetworkManager.Instance.localPlayerController;
                // Every client checks only its own local player, so each player takes damage on
                // their own machine. Hachiware can hurt only its haunted player. Usagi deals 30
                // and Hachiware 40.
                if(victim != null && PlayerIsTargetable(victim) && (character != Character.Hachiware || victim.actualClientId == OwnerClientId) && Vector3.Distance(transform.position, victim.transform.position) < 1.25f && CheckLineOfSightForPosition(victim.gameplayCamera.transform.position, 180f, 3)) {
                    victim.DamagePlayer(character == Character.Usagi ? 30 : character == Character.Hachiware ? 40 : 20);
                }
            }
        }

        public override void DoAIInterval() {
            base.DoAIInterval();
            // Only the owner decides; other clients follow the synced state and position.
            if(!IsOwner || isEnemyDead || StartOfRound.Instance.allPlayersDead) return;
            // Any stun freezes the agent and skips every branch until it ends.
            if(stunNormalizedTimer > 0f || stunnedIndefinitely > 0) { agent.speed = 0f; return; }
            var state = (State)currentBehaviourStateIndex;
            if(character == Character.Hachiware) {
                DoHauntInterval();
                return;
            }
            if(character == Character.Chiikawa) {
                if(state == State.Chase) FleeFromThreat();
                else GuideToScrap();
                return;
            }
            if(character == Character.Usagi) {
                // Usagi picks a new target only when it has none or the old one can no longer be
                // targeted.
                if(targetPlayer == null || !PlayerIsTargetable(targetPlayer)) TargetClosestPlayer(1.5f, true, 70f);
                if(targetPlayer != null && PlayerIsTargetable(targetPlayer) && Vector3.Distance(transform.position, targetPlayer.transform.position) <= 12f && CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, 100f, 12)) {
                    lastSeenPlayerTime = Time.time;
                    provokedUntil = Time.time + 5f;
                    lastThreatPosition = targetPlayer.transform.position;
                    // Seeing a player within 12 m while calm starts Angry, a 1.9 s standstill
                    // before Chase. When it already is provoked and still sees the player, control
                    // falls through to the shared switch below.
                    if(state == State.Friendly) {
                        EndSearch();
                        Change(State.Angry);
                        HoldPosition();
                        return;
                    }
                } else if(state != State.Friendly) {
                    // Out of sight it gives up 5 s after last seeing the player; until then it
                    // keeps running its own timers and runs at 4.5 toward where it last saw them.
                    if(Time.time - lastSeenPlayerTime >= 5f) {
                        targetPlayer = null;
                        Change(State.Friendly);
                        agent.speed = 1.7f;
                        StartSearch(transform.position);
                        return;
                    }
                    if(state == State.Angry) {
                        HoldPosition();
                        if(stateTime >= 1.9f) Change(State.Chase);
                    } else if(state == State.Attack) {
                        HoldPosition();
                        if(stateTime >= 1.15f) Change(State.Chase);
                    } else {
                        EndSearch();
                        agent.speed = 4.5f;
                        SetDestinationToPosition(lastThreatPosition);
                    }
                    return;
                }
            }
            // Shared expiry of the provoked window; visible Usagi never reaches it because each
            // sighting pushes provokedUntil 5 s ahead.
            if(state != State.Friendly && Time.time >= provokedUntil) {
                targetPlayer = null; Change(State.Friendly); StartSearch(transform.position); return;
            }
            switch(state) {
            case State.Friendly:
                agent.speed = character == Character.Usagi ? 1.7f : 1.1f;
                TargetClosestPlayer(1.5f, true, 70f);
                if(targetPlayer == null) EnsureSearch();
                else {
                    float distance = Vector3.Distance(transform.position, targetPlayer.transform.position);
                    if(character == Character.Hachiware && distance < 7f) {
                        EndSearch();
                        if(distance > 2.2f) SetDestinationToPosition(targetPlayer.transform.position);
                        else HoldPosition();
                    } else if(character == Character.Chiikawa && distance < 1.5f) {
                        EndSearch();
                        if(NavMesh.SamplePosition(transform.position + (transform.position - targetPlayer.transform.position).normalized * 3f, out NavMeshHit hit, 3f, NavMesh.AllAreas)) SetDestinationToPosition(hit.position);
                    } else EnsureSearch();
                }
                break;
            case State.Angry:
                HoldPosition();
                if(stateTime >= 1.9f) Change(State.Chase);
                break;
            case State.Chase:
                // Usagi runs at 4.5 and any other variant that reaches here at 3.4.
                agent.speed = character == Character.Usagi ? 4.5f : 3.4f;
                if(targetPlayer == null || !PlayerIsTargetable(targetPlayer)) TargetClosestPlayer(1.5f, true, 70f);
                if(targetPlayer == null) { EnsureSearch(); break; }
                EndSearch();
                SetDestinationToPosition(targetPlayer.transform.position);
                // Getting within 1.3 m with line of sight starts Attack; after 1.15 s the Attack
                // case returns to Chase.
                if(Vector3.Distance(transform.position, targetPlayer.transform.position) < 1.3f && CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, 180f, 3)) Change(State.Attack);
                break;
            case State.Attack:
                HoldPosition();
                if(stateTime >= 1.15f) Change(State.Chase);
                break;
            }
        }

        /// <summary>
        /// The base hit handling runs first. The hit animation and Chiikawa's cry run on every
        /// client; health, retargeting and state changes run only on the owner.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // Zero or negative force causes no reaction at all.
            if(isEnemyDead || force <= 0) return;
            hurtUntil = Time.time + 0.5f;
            if(character == Character.Chiikawa) PlayFearCry();
            if(!IsOwner) return;
            enemyHP -= force;
            if(enemyHP <= 0) { EndSearch(); KillEnemyOnOwnerClient(); return; }
            // A struck Hachiware does not fight back: it hides and waits 12 s before its next
            // appearance.
            if(character == Character.Hachiware) { RetreatFromHaunt(12f); return; }
            guideTarget = null;
            // Chiikawa flees for 12 s and Usagi stays provoked for 5 s.
            provokedUntil = Time.time + (character == Character.Chiikawa ? 12 : character == Character.Usagi ? 5 : 25);
            targetPlayer = playerWhoHit;
            if(targetPlayer == null) TargetClosestPlayer(1.5f, true, 70f);
            // Without any player, the threat is placed just behind the creature, so fleeing heads
            // forward.
            lastThreatPosition = targetPlayer != null ? targetPlayer.transform.position : transform.position - transform.forward;
            lastSeenPlayerTime = Time.time;
            EndSearch();
            // Chiikawa switches straight to its fleeing state; Usagi first stands angry.
            Change(character == Character.Chiikawa ? State.Chase : State.Angry);
        }

        /// <summary>
        /// Every interval re-plans a flee point as long as the provoked window lasts, refreshing
        /// the threat position whenever the attacker is in view.
        /// </summary>
        void FleeFromThreat() {
            if(Time.time >= provokedUntil) {
                targetPlayer = null;
                Change(State.Friendly);
                agent.speed = 1.1f;
                StartSearch(transform.position);
                return;
            }
            if(targetPlayer != null && PlayerIsTargetable(targetPlayer) && CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, 180f, 20))
                lastThreatPosition = targetPlayer.transform.position;
            EndSearch();
            agent.speed = 3.6f;
            Vector3 away = transform.position - lastThreatPosition;
            away.y = 0f;
            // Guards against a threat at its own position, where the away vector would have no
            // direction.
            if(away.sqrMagnitude < 0.1f) away = -transform.forward;
            Vector3 best = transform.position;
            // Distances are squared to skip square roots. A candidate must end farther from the
            // threat than the creature is now: standing 3 m away gives a starting score of 9, and
            // a point 7 m further away scores 100.
            float bestDistance = (transform.position - lastThreatPosition).sqrMagnitude;
            var path = new NavMeshPath();
            // Five points 7 m out, straight away and turned 45 and 90 degrees either side; each
            // must snap to the navmesh within 2 m and have a complete path.
            foreach(float angle in new[] { 0f, 45f, -45f, 90f, -90f }) {
                if(!NavMesh.SamplePosition(transform.position + Quaternion.Euler(0, angle, 0) * away.normalized * 7f, out NavMeshHit hit, 2f, NavMesh.AllAreas)) continue;
                if(!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                float distanceFromThreat = (hit.position - lastThreatPosition).sqrMagnitude;
                if(distanceFromThreat > bestDistance) { best = hit.position; bestDistance = distanceFromThreat; }
            }
            // If no candidate beats the current spot by more than 0.5 m it stands still instead of
            // twitching.
            if((best - transform.position).sqrMagnitude > 0.25f) SetDestinationToPosition(best);
            else HoldPosition();
        }

        void PlayFearCry() {
            // Limited to one cry every 2 s per instance.
            if(creatureVoice == null || Time.time < nextCry) return;
            nextCry = Time.time + 2f;
            if(fearCry == null) {
                // At 22050 samples per second, 22050 * 7 / 10 gives 15435 samples, 0.7 s of mono
                // sound.
                const int samples = 22050 * 7 / 10; float[] wave = new float[samples]; double theta = 0;
                for(int i = 0; i < wave.Length; i++) {
                    float t = i / 22050f; float envelope = Mathf.Sin(Mathf.PI * t / 0.7f);
                    float pitch = 750f + 450f * Mathf.Sin(Mathf.PI * t / 0.7f) + 40f * Mathf.Sin(t * 65f);
                    // The phase accumulates sample by sample so the frequency can sweep, up to
                    // 1200 Hz at the midpoint, without clicks. A quieter second harmonic is mixed
                    // in, and the half-sine envelope fades the sound in and out.
                    theta += 2 * System.Math.PI * pitch / 22050; wave[i] = (float)(System.Math.Sin(theta) + 0.22 * System.Math.Sin(theta * 2)) * envelope * 0.22f;
                }
                fearCry = AudioClip.Create("Chiikawa_Original_Fear_Squeal", samples, 1, 22050, false);
                fearCry.SetData(wave, 0);
            }
            creatureVoice.minDistance = 1f; creatureVoice.maxDistance = 20f; creatureVoice.dopplerLevel = 0f;
            creatureVoice.PlayOneShot(fearCry, 0.8f);
        }
        /// <summary>
        /// Skips the switch when already in that state, so repeated calls each interval do nothing.
        /// </summary>
        void Change(State state) { if(currentBehaviourStateIndex != (int)state) SwitchToBehaviourState((int)state); }
        /// <summary>
        /// Stops movement without leaving a stale path; ResetPath is called only while the agent is
        /// on the navmesh.
        /// </summary>
        void HoldPosition() { agent.speed = 0f; movingTowardsTargetPlayer = false; moveTowardsDestination = false; if(agent.isOnNavMesh) agent.ResetPath(); }
        /// <summary>
        /// Starts a search only when none is running, so calling it every interval does not restart
        /// it.
        /// </summary>
        void EnsureSearch() { if(searchCoroutine == null) StartSearch(transform.position); }
        void EndSearch() { if(currentSearch != null) StopSearch(currentSearch); }
        /// <summary>
        /// Remembers the last requested clip so calling this every frame starts a 0.07 s crossfade
        /// only once per change.
        /// </summary>
        void Play(string clip) {
            if(playing == clip || creatureAnimator == null) return;
            playing = clip; creatureAnimator.CrossFadeInFixedTime(clip, 0.07f, 0);
        }
        public override void KillEnemy(bool destroy = false) {
            // Only the server drops a plush, only once, and for a destroy call only if health is
            // already gone.
            bool shouldDrop = IsServer && !plushDropScheduled && enemyType.canDie && (!destroy || enemyHP <= 0);
            // When destroyed, the plush must spawn before the base call removes the object.
            if(shouldDrop && destroy) { plushDropScheduled = true; SpawnPlush(); }
            base.KillEnemy(destroy);
            // For a normal death the corpse stays; the check on isEnemyDead ensures the base call
            // actually killed it.
            if(shouldDrop && !destroy && isEnemyDead) { plushDropScheduled = true; StartCoroutine(ConvertAfterDeath()); }
        }

        IEnumerator ConvertAfterDeath() {
            yield return new WaitForSeconds(1.85f);
            // The corpse may have been despawned or the round may have ended during the delay.
            if(!IsServer || !IsSpawned || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) yield break;
            // The corpse is removed only if the plush spawned, so a missing definition leaves the
            // body.
            if(SpawnPlush()) NetworkObject.Despawn(true);
        }

        bool SpawnPlush() {
            int index = (int)character;
            if(index >= PlushDrops.Length || PlushDrops[index] == null || PlushDrops[index].spawnPrefab == null) { Debug.LogError("Chiikawa Company: missing plush drop definition for " + character); return false; }
            Item plush = PlushDrops[index];
            Vector3 position = transform.position + Vector3.up * 0.25f;
            // Casts down from 1.25 m above the drop point over 4 m and sets the plush 0.15 m above
            // any ground hit; without a hit it stays 0.25 m above the creature.
            if(Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit ground, 4f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) position = ground.point + Vector3.up * 0.15f;
            GameObject spawned = Instantiate(plush.spawnPrefab, position, Quaternion.identity);
            // The upper bound of Random.Range for integers is exclusive, so +1 makes maxValue
            // possible.
            var item = spawned.GetComponent<PlushItem>(); int value = Random.Range(plush.minValue, plush.maxValue + 1);
            // Value and indoor flag are set before the network spawn.
            item.SetScrapValue(value); item.isInFactory = !isOutside; spawned.GetComponent<NetworkObject>().Spawn();
            Debug.Log("Chiikawa Company: dropped one " + plush.itemName + ", value=" + value);
            return true;
        }
        public static AudioClip HappySoundOverride { get; set; }
        /// <summary>
        /// Scrap being guided to, with the navmesh point next to it in guideDestination.
        /// </summary>
        GrabbableObject guideTarget;
        float nextScrapScan;
        Vector3 guideDestination;
        public string GuideDescription => guideTarget == null ? "Sin objetivo accesible" : guideTarget.itemProperties.itemName + " ($" + guideTarget.scrapValue + ")";
        float nextHappy;
        static AudioClip happySound;
        /// <summary>
        /// Accepts only active, valuable scrap lying loose inside the factory, not in the ship or
        /// elevator and not held by anyone.
        /// </summary>
        static bool IsGuideScrap(GrabbableObject item) {
            return item != null && item.gameObject.activeInHierarchy && !item.deactivated && item.itemProperties != null && item.itemProperties.isScrap && item.scrapValue > 0 && item.isInFactory && !item.isInShipRoom && !item.isInElevator && !item.isHeld && !item.isHeldByEnemy;
        }
        void GuideToScrap() {
            // Guides only while a player is within 10 m; otherwise it waits in place.
            TargetClosestPlayer(1.5f, false, 70f);
            if(targetPlayer == null || Vector3.Distance(transform.position, targetPlayer.transform.position) > 10f) { EndSearch(); HoldPosition(); return; }
            // Rescans every 3 s, or at once when the current target is picked up or otherwise no
            // longer qualifies.
            if(Time.time >= nextScrapScan || (guideTarget != null && !IsGuideScrap(guideTarget))) {
                nextScrapScan = Time.time + 3f; GrabbableObject old = guideTarget; guideTarget = null;
                var path = new NavMeshPath();
                // Tries scrap from highest value down and keeps the first one with a navmesh point
                // within 1.8 m, no more than 1.8 m below or above it, and a complete path from
                // here.
                foreach(var candidate in Object.FindObjectsOfType<GrabbableObject>().Where(IsGuideScrap).OrderByDescending(i => i.scrapValue)) {
                    if(!NavMesh.SamplePosition(candidate.transform.position, out NavMeshHit hit, 1.8f, NavMesh.AllAreas) || Mathf.Abs(hit.position.y - candidate.transform.position.y) > 1.8f) continue;
                    if(!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                    guideTarget = candidate; guideDestination = hit.position; break;
                }
                // A new or lost target drops it back to Friendly, which lets the arrival state and
                // its happy sound trigger again.
                if(guideTarget != old) Change(State.Friendly);
            }
            EndSearch();
            if(guideTarget == null) { HoldPosition(); Change(State.Friendly); return; }
            // Within 1.25 m it stops, turns toward the item and enters Angry, which Update turns
            // into the happy sound.
            if(Vector3.Distance(transform.position, guideDestination) <= 1.25f) {
                HoldPosition(); Change(State.Angry);
                Vector3 toObject = guideTarget.transform.position - transform.position; toObject.y = 0f;
                if(toObject.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(toObject);
            } else {
                Change(State.Friendly);
                // Waits whenever the player is more than 6 m away, so the player can keep up.
                if(Vector3.Distance(transform.position, targetPlayer.transform.position) > 6f) { HoldPosition(); return; }
                agent.speed = 1.7f; SetDestinationToPosition(guideDestination);
            }
        }

        void PlayHappySound() {
            if(creatureVoice == null || Time.time < nextHappy) return;
            // At most one happy sound every 15 s; an override clip replaces the generated one.
            nextHappy = Time.time + 15f;
            if(HappySoundOverride != null) { creatureVoice.PlayOneShot(HappySoundOverride, 0.8f); return; }
            if(happySound == null) {
                // 22050 * 65 / 100 truncates to 14332 samples, about 0.65 s.
                const int sampleCount = 22050 * 65 / 100; float[] wave = new float[sampleCount]; double theta = 0;
                for(int i = 0; i < wave.Length; i++) {
                    // Three tones of 0.22 s each in rising pitch; note runs 0 to 1 within each
                    // tone so every tone fades in and out.
                    float t = i / 22050f; float note = t % 0.22f / 0.22f;
                    float pitch = t < 0.22f ? 659f : t < 0.44f ? 784f : 988f;
                    theta += 2 * System.Math.PI * pitch / 22050; wave[i] = (float)System.Math.Sin(theta) * Mathf.Sin(Mathf.PI * note) * 0.2f;
                }
                happySound = AudioClip.Create("Chiikawa_Happy", sampleCount, 1, 22050, false);
                happySound.SetData(wave, 0);
            }
            creatureVoice.PlayOneShot(happySound, 0.8f);
        }

        /// <summary>
        /// Cached at start so the whole body can be hidden or shown without searching the
        /// hierarchy.
        /// </summary>
        Renderer[] hauntRenderers = System.Array.Empty<Renderer>();
        Collider[] hauntColliders = System.Array.Empty<Collider>();
        /// <summary>
        /// Starts at ulong.MaxValue so the first frame treats ownership as changed and resets the
        /// haunt counters.
        /// </summary>
        ulong observedHauntOwner = ulong.MaxValue;
        float nextHaunt, nextHauntTargetCheck, hauntingUntil;
        int hauntVisits;
        bool noticedThisVisit, assignedHauntTarget;
        /// <summary>
        /// Only living, player-controlled players inside the factory can be haunted.
        /// </summary>
        static bool CanHaunt(PlayerControllerB player) => player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory;
        /// <summary>
        /// The haunted player is the one whose client owns this enemy.
        /// </summary>
        PlayerControllerB HauntedPlayer => StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == OwnerClientId && p.isPlayerControlled);
        /// <summary>
        /// Hidden at spawn, with the first appearance no sooner than 6 s later.
        /// </summary>
        void InitializeHaunt() { hauntRenderers = GetComponentsInChildren<Renderer>(true); hauntColliders = GetComponentsInChildren<Collider>(true); EndSearch(); nextHaunt = Time.time + 6f; SetHauntVisible(false); }
        void UpdateHauntPresentation() {
            if(IsServer && !isEnemyDead && Time.time >= nextHauntTargetCheck) {
                nextHauntTargetCheck = Time.time + 1f;
                // Once a second the server reassigns the haunt when none is set or the haunted
                // player has died, left or gone outside, choosing the nearest eligible player and
                // giving that client ownership so its AI runs there.
                if(!assignedHauntTarget || !CanHaunt(HauntedPlayer)) {
                    var next = StartOfRound.Instance.allPlayerScripts.Where(CanHaunt).OrderBy(p => Vector3.Distance(transform.position, p.transform.position)).FirstOrDefault();
                    if(next != null) {
                        assignedHauntTarget = true;
                        Change(State.Friendly);
                        ChangeOwnershipOfEnemy(next.actualClientId);
                    }
                }
            }
            // Every client resets the visit count and the 6 s delay when ownership moves to a new
            // player.
            if(observedHauntOwner != OwnerClientId) {
                observedHauntOwner = OwnerClientId;
                hauntVisits = 0;
                nextHaunt = Time.time + 6f;
                noticedThisVisit = false;
            }
            // Shown only outside Friendly, while the haunted player is valid, and to everyone or
            // just the owner depending on HachiwareVisibleToEveryone.
            SetHauntVisible(currentBehaviourStateIndex != (int)State.Friendly && CanHaunt(HauntedPlayer) && (HachiwareVisibleToEveryone || IsOwner));
        }
        void SetHauntVisible(bool visible) {
            foreach(var renderer in hauntRenderers) if(renderer != null) renderer.enabled = visible;
            // Colliders are turned off with the renderers, so a hidden Hachiware cannot be hit or
            // touched, and its audio is muted.
            foreach(var collider in hauntColliders) if(collider != null) collider.enabled = visible;
            if(creatureVoice != null) creatureVoice.mute = !visible;
            if(creatureSFX != null) creatureSFX.mute = !visible;
        }
        void DoHauntInterval() {
            EndSearch();
            targetPlayer = HauntedPlayer;
            if(!CanHaunt(targetPlayer)) { HoldPosition(); Change(State.Friendly); return; }
            var state = (State)currentBehaviourStateIndex;
            if(state == State.Friendly) {
                HoldPosition();
                // After the delay it tries for a spot every 3 s and stays hidden when none is
                // found.
                if(Time.time < nextHaunt) return;
                nextHaunt = Time.time + 3f;
                if(!FindHauntPoint(targetPlayer, out Vector3 point)) return;
                if(!agent.Warp(point)) return;
                // Resetting lastPosition keeps the warp from reading as a burst of speed in
                // Update.
                lastPosition = point;
                SyncPositionToClients();
                noticedThisVisit = false;
                Change(State.Angry);
            } else if(state == State.Angry) {
                HoldPosition();
                Vector3 look = targetPlayer.transform.position - transform.position; look.y = 0f;
                if(look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(look);
                // Each visit counts at most once, when the player can see a point 0.4 m above its
                // feet within 65 degrees and 25 m.
                if(!noticedThisVisit && targetPlayer.HasLineOfSightToPosition(transform.position + Vector3.up * 0.4f, 65f, 25)) {
                    noticedThisVisit = true;
                    hauntVisits++;
                }
                // hauntVisits is reset only on an ownership change, so after the third noticed
                // visit every later visit turns to a 10 s chase after 1.5 s. Otherwise it vanishes
                // after 6 s, or as soon as the player is within 2.5 m.
                if(hauntVisits >= 3 && stateTime >= 1.5f) { hauntingUntil = Time.time + 10f; Change(State.Chase); }
                else if(stateTime >= 6f || Vector3.Distance(transform.position, targetPlayer.transform.position) < 2.5f) RetreatFromHaunt(6f);
            } else if(Time.time >= hauntingUntil) {
                // The chase deadline is checked before the Attack branch, so it ends even in the
                // middle of an attack.
                RetreatFromHaunt(8f);
            } else if(state == State.Attack) {
                HoldPosition();
                if(stateTime >= 1.15f) Change(State.Chase);
            } else {
                agent.speed = 4f;
                SetDestinationToPosition(targetPlayer.transform.position);
                if(Vector3.Distance(transform.position, targetPlayer.transform.position) < 1.3f && CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, 180f, 3)) Change(State.Attack);
            }
        }
        bool FindHauntPoint(PlayerControllerB player, out Vector3 point) {
            // Candidates are measured from the player's navmesh point, so the player must stand
            // within 2 m of the navmesh.
            point = default; if(!NavMesh.SamplePosition(player.transform.position, out NavMeshHit start, 2f, NavMesh.AllAreas)) return false;
            var path = new NavMeshPath(); Vector3 viewForward = player.gameplayCamera.transform.forward; viewForward.y = 0f;
            // Twenty candidates, tried in order from 8 m directly behind the player's horizontal
            // view, then 6, 10 and 4 m, each also at 135 and 90 degrees to either side. The first
            // point that passes every check wins.
            foreach(float distance in new[] { 8f, 6f, 10f, 4f })
                foreach(float angle in new[] { 180f, 135f, -135f, 90f, -90f }) {
                    // Rejects points that miss the navmesh, change level by more than 1.5 m or lie
                    // within 3 m of the player. Looking straight up or down gives a zero view
                    // vector, which puts every candidate at the start point and fails this check.
                    if(!NavMesh.SamplePosition(start.position + Quaternion.Euler(0, angle, 0) * viewForward.normalized * distance, out NavMeshHit hit, 1.5f, NavMesh.AllAreas) || Mathf.Abs(hit.position.y - start.position.y) > 1.5f || Vector3.Distance(player.transform.position, hit.position) < 3f) continue;
                    if(player.HasLineOfSightToPosition(hit.position + Vector3.up * 0.4f, 70f, 25)) continue;
                    if(!NavMesh.CalculatePath(start.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                    // A small capsule 0.3 to 0.6 m above the point must be clear of level
                    // geometry.
                    if(Physics.CheckCapsule(hit.position + Vector3.up * 0.3f, hit.position + Vector3.up * 0.6f, 0.22f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
                    point = hit.position; return true;
                }
            return false;
        }
        /// <summary>
        /// Hides it by returning to Friendly and delays the next appearance by the given seconds.
        /// </summary>
        void RetreatFromHaunt(float delay) { HoldPosition(); nextHaunt = Time.time + delay; noticedThisVisit = false; Change(State.Friendly); }
    }
}
