/*
 * Keeps a saved "lost and found" bin of items that players lost in a round. It also returns those
 * items into the ship on request. The host watches living players' inventories, including belt bag
 * contents, and records claims on what a player carried when they died. When the ship departs, it
 * snapshots each claimed, unheld and eligible item into the save file and despawns the original.
 * Emptying the bin spawns the saved items in the ship and sends their saved state to clients,
 * which apply it after a short delay. Clients only report their own deaths, apply restored state,
 * and mirror belt bag removals. Attach must run before any messages arrive, and the host must call
 * EnsureLoaded before the save is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LostAndFound {
 internal sealed class RecoveryService {
  /// <summary>
  /// The message names must match on host and clients. The save key holds one JSON string per saved
  /// record.
  /// </summary>
  const string SaveKey="LostAndFound.Items.v1"; const string RestoreMessage="fenvalio.lostandfound.restored.v1"; const string DeathMessage="fenvalio.lostandfound.death.v1"; const string BagRemoveMessage="fenvalio.lostandfound.bag-remove.v1";
  readonly Plugin plugin;
  NetworkManager network;
  string saveFile;
  /// <summary>
  /// While set, HasContents is false, Save throws, and Collect, Empty and Reset stop. This keeps a
  /// save that could not be read from being overwritten. It is cleared only when a different save
  /// file is loaded or on Detach.
  /// </summary>
  bool loadFailed;
  /// <summary>
  /// Maps the network id of a despawned original to its saved record. If that id is later seen
  /// spawned again, the record is taken back out of the bin so the item does not exist twice.
  /// </summary>
  readonly Dictionary<ulong,RecoveredItem> queuedOriginals=new Dictionary<ulong,RecoveredItem>();
  readonly List<RecoveredItem> contents=new List<RecoveredItem>();
  readonly DeathClaims claims=new DeathClaims();
  readonly DeathSnapshots deathSnapshots=new DeathSnapshots();
  /// <summary>
  /// Last inventory read for each living client. At death it is merged with a fresh read of the
  /// same player.
  /// </summary>
  readonly Dictionary<ulong,HashSet<ulong>> inventory=new Dictionary<ulong,HashSet<ulong>>();
  /// <summary>
  /// Records which living client last held or recovered an item. It is used to drop other players'
  /// items from a death snapshot and to validate client death reports.
  /// </summary>
  readonly Dictionary<ulong,ulong> lastHolder=new Dictionary<ulong,ulong>();
  /// <summary>
  /// Validated ids from a client's own death message. They are kept until the host sees that player
  /// dead in CaptureDeath.
  /// </summary>
  readonly Dictionary<ulong,HashSet<ulong>> deathReports=new Dictionary<ulong,HashSet<ulong>>();
  /// <summary>
  /// On clients, this limits death messages to one per life. ResumePlayer clears it.
  /// </summary>
  readonly HashSet<ulong> capturedDeaths=new HashSet<ulong>();
  /// <summary>
  /// Players seen dead. A later alive observation of one of them triggers ResumePlayer.
  /// </summary>
  readonly HashSet<ulong> observedDead=new HashSet<ulong>();
  /// <summary>
  /// restored holds the state to apply for each returned object, and pending holds the time it
  /// becomes due. applied holds the last ticket applied for each id, so a re-sent copy of the same
  /// state is ignored.
  /// </summary>
  readonly Dictionary<ulong,RestoredItem> restored=new Dictionary<ulong,RestoredItem>();
  readonly Dictionary<ulong,float> pending=new Dictionary<ulong,float>();
  readonly Dictionary<ulong,string> applied=new Dictionary<ulong,string>();
  bool departureStarted;
  internal RecoveryService(Plugin owner){plugin=owner;}
  internal bool HasContents=>!loadFailed&&contents.Count>0;
  bool Host=>network!=null&&network.IsServer&&network.IsListening;
  /// <summary>
  /// Registers the three message handlers on this manager. Detach unregisters them.
  /// </summary>
  internal void Attach(NetworkManager manager){
   network=manager;
   manager.CustomMessagingManager.RegisterNamedMessageHandler(RestoreMessage,ReceiveRestored);
   manager.CustomMessagingManager.RegisterNamedMessageHandler(DeathMessage,ReceiveDeath);
   manager.CustomMessagingManager.RegisterNamedMessageHandler(BagRemoveMessage,ReceiveBagRemove);
  }
  /// <summary>
  /// Loads only on the host, and only when the current save file name differs from the one already
  /// loaded. A new file clears the bin and all round tracking first.
  /// </summary>
  internal void EnsureLoaded(){
   if(!Host||GameNetworkManager.Instance==null)return;
   string file=GameNetworkManager.Instance.currentSaveFileName;
   if(string.IsNullOrEmpty(file)||file==saveFile)return;
   contents.Clear();EndRound();
   saveFile=file;loadFailed=false;
   try{
    // A missing key yields an empty array, so a fresh save loads zero items. A single bad record
    // aborts the whole load and sets loadFailed.
    foreach(string data in ES3.Load<string[]>(SaveKey,file,Array.Empty<string>())){
     var record=JsonUtility.FromJson<RecoveredItem>(data);
     if(record==null||string.IsNullOrEmpty(record.Name))throw new InvalidOperationException("Invalid saved recovery record.");
     contents.Add(record);
    }
    plugin.LogInfo($"Loaded {contents.Count} Lost and Found items.");
   }catch(Exception error){loadFailed=true;plugin.Error("Lost and Found save could not be loaded; recovery is paused to preserve it",error);}
  }
  /// <summary>
  /// Rewrites the whole list every time. Callers roll back their in-memory change when this throws.
  /// </summary>
  void Save(){
   if(saveFile==null||loadFailed)throw new InvalidOperationException("Recovery save is not ready.");
   ES3.Save(SaveKey,contents.Select(JsonUtility.ToJson).ToArray(),saveFile);
  }
  /// <summary>
  /// Gathers ids through InventoryTraversal.Expand. The id selector yields null for missing or
  /// unspawned items, and the child selector lists belt bag contents.
  /// </summary>
  static HashSet<ulong> ExpandItems(IEnumerable<GrabbableObject> roots)=>InventoryTraversal.Expand(roots,
   item=>item!=null&&item.NetworkObject!=null&&item.NetworkObject.IsSpawned?item.NetworkObjectId:(ulong?)null,
   item=>item is BeltBagItem bag&&bag.objectsInBag!=null?bag.objectsInBag:Enumerable.Empty<GrabbableObject>());
  /// <summary>
  /// Reads every item slot plus the single extra slot. A null slot array counts as empty.
  /// </summary>
  static HashSet<ulong> ReadInventory(PlayerControllerB player)=>ExpandItems(
   (player.ItemSlots??Array.Empty<GrabbableObject>()).Concat(new[]{player.ItemOnlySlot}));
  /// <summary>
  /// On a client, the owner sends its inventory ids to the host once per life. On the host, a
  /// living player's read is only staged. A dead player's read is confirmed into death claims, and
  /// any pending client report is applied.
  /// </summary>
  internal void CaptureDeath(PlayerControllerB player){
   if(network==null||player==null)return;
   if(!Host){
    if(!player.IsOwner||!network.IsConnectedClient||!capturedDeaths.Add(player.actualClientId))return;
    // Capped at 4096 ids, which is the same limit ReceiveDeath accepts. The payload is a 4-byte
    // count plus 8 bytes per id, so 3 ids take 28 bytes.
    var snapshot=ReadInventory(player).Take(4096).ToArray();
    using(var payload=new FastBufferWriter(4+snapshot.Length*8,Allocator.Temp)){
     int count=snapshot.Length;payload.WriteValueSafe(in count);
     foreach(ulong id in snapshot)payload.WriteValueSafe(id);
     network.CustomMessagingManager.SendNamedMessage(DeathMessage,NetworkManager.ServerClientId,payload,NetworkDelivery.ReliableFragmentedSequenced);
    }
    return;
   }
   var freshSnapshot=ReadInventory(player);
   if(inventory.TryGetValue(player.actualClientId,out var observed))freshSnapshot.UnionWith(observed);
   if(!player.isPlayerDead){deathSnapshots.Stage(player.actualClientId,freshSnapshot,Time.unscaledTime);return;}
   var confirmedSnapshot=deathSnapshots.Confirm(player.actualClientId,freshSnapshot,Time.unscaledTime);
   if(confirmedSnapshot!=null){
    // Items whose last recorded holder is another client are not claimed for this death.
    confirmedSnapshot.RemoveWhere(id=>lastHolder.TryGetValue(id,out ulong holder)&&holder!=player.actualClientId);
    claims.MarkDeath(player.actualClientId,confirmedSnapshot);
    plugin.LogInfo($"Death confirmed for client {player.actualClientId}: tracking {confirmedSnapshot.Count} items (including belt bag contents).");
   }
   if(deathReports.TryGetValue(player.actualClientId,out var reported)){
    claims.MarkDeath(player.actualClientId,reported);deathReports.Remove(player.actualClientId);
    plugin.LogInfo($"Applied death report for client {player.actualClientId}: {reported.Count} validated items.");
   }
  }
  /// <summary>
  /// Accepts only connected clients and counts from 0 to 4096 with enough bytes behind them. An id
  /// is kept only if it is spawned and was last held by the sender or is owned by the sender. A
  /// newer report replaces an older one.
  /// </summary>
  void ReceiveDeath(ulong sender,FastBufferReader reader){
   if(!Host||!network.ConnectedClients.ContainsKey(sender)||!reader.TryBeginRead(4))return;
   reader.ReadValueSafe(out int count);if(count<0||count>4096||!reader.TryBeginRead(count*8))return;
   var snapshot=new HashSet<ulong>();
   for(int i=0;i<count;i++){
    reader.ReadValueSafe(out ulong id);
    if(network.SpawnManager.SpawnedObjects.TryGetValue(id,out var item)
     &&((lastHolder.TryGetValue(id,out ulong holder)&&holder==sender)||item.OwnerClientId==sender))snapshot.Add(id);
   }
   deathReports[sender]=snapshot;
  }
  /// <summary>
  /// Clients only track their own player's death and revival. The host processes living players
  /// first, so lastHolder and claims reflect current holders before dead players are captured
  /// below.
  /// </summary>
  internal void Observe(){
   var round=StartOfRound.Instance;
   if(network==null||round==null||round.allPlayerScripts==null)return;
   if(!Host){
    foreach(var watched in round.allPlayerScripts)if(watched!=null&&watched.IsOwner){
     if(watched.isPlayerDead)observedDead.Add(watched.actualClientId);
     else if(observedDead.Remove(watched.actualClientId))ResumePlayer(watched.actualClientId);
    }
    return;
   }
   foreach(var watched in round.allPlayerScripts)if(watched!=null&&!watched.isPlayerDead&&watched.isPlayerControlled){
    if(observedDead.Remove(watched.actualClientId))ResumePlayer(watched.actualClientId);
    var identities=ReadInventory(watched);
    // An item seen with a living player cancels any queued bin record for it. It is also released
    // from claims, snapshots and other players' death reports.
    foreach(ulong id in identities){CancelQueuedOriginal(id);claims.ObserveLiving(id,watched.actualClientId);deathSnapshots.ObserveLiving(id,watched.actualClientId);foreach(var report in deathReports.Values)report.Remove(id);lastHolder[id]=watched.actualClientId;}
    inventory[watched.actualClientId]=identities;
   }
   foreach(var watched in round.allPlayerScripts)if(watched!=null&&watched.isPlayerDead){observedDead.Add(watched.actualClientId);CaptureDeath(watched);}
  }
  /// <summary>
  /// Treats a picked-up object and everything in it as back in play, credited to the given holder.
  /// </summary>
  internal void Recovered(NetworkObjectReference reference,ulong holder){
   if(Host&&reference.TryGet(out NetworkObject networkObject)){
    var root=networkObject.GetComponent<GrabbableObject>();
    foreach(ulong id in ExpandItems(new[]{root})){
     CancelQueuedOriginal(id);
     claims.Recovered(id);deathSnapshots.Recovered(id);foreach(var report in deathReports.Values)report.Remove(id);
     lastHolder[id]=holder;
    }
   }
  }
  /// <summary>
  /// If the record has already left the bin, only the mapping is dropped. If the save fails, the
  /// record is put back at the end of the bin and the mapping is kept, so the next observation
  /// retries.
  /// </summary>
  void CancelQueuedOriginal(ulong id){
   if(!queuedOriginals.TryGetValue(id,out var record))return;
   if(!contents.Remove(record)){
    queuedOriginals.Remove(id);return;
   }
   try{Save();queuedOriginals.Remove(id);plugin.LogInfo($"Cancelled queued recovery for retrieved original {record.Name}, id={id}.");}
   catch(Exception error){contents.Add(record);plugin.Error("Could not cancel queued recovery; retrieval will retry",error);}
  }
  /// <summary>
  /// Keys are copied first because cancelling removes entries from the dictionary.
  /// </summary>
  void ReconcileQueuedOriginals(){
   foreach(ulong id in queuedOriginals.Keys.ToArray())
    if(network.SpawnManager.SpawnedObjects.TryGetValue(id,out var item)&&item!=null&&item.IsSpawned)
     CancelQueuedOriginal(id);
  }
  /// <summary>
  /// Collect does nothing until this flag is set. EndRound clears it.
  /// </summary>
  internal void BeginDeparture(){
   if(!Host)return;
   EnsureLoaded();departureStarted=true;Collect("ship departure");
  }
  static bool Held(GrabbableObject item)=>item.isHeld||item.isHeldByEnemy;
  /// <summary>
  /// Store equipment and spray paint always qualify. A scrap item qualifies only if a terminal
  /// buyable item matches it, either as the same definition or by item name and prefab name.
  /// </summary>
  static bool Eligible(GrabbableObject item){
   if(item==null||item.itemProperties==null||item.itemProperties.spawnPrefab==null)return false;
   if(item is SprayPaintItem||!item.itemProperties.isScrap)return true;
   var terminal=UnityEngine.Object.FindObjectOfType<Terminal>();
   return terminal!=null&&terminal.buyableItemsList!=null&&terminal.buyableItemsList.Any(definition=>
    definition!=null&&(ReferenceEquals(definition,item.itemProperties)||
     string.Equals(definition.itemName,item.itemProperties.itemName,StringComparison.Ordinal)&&
     definition.spawnPrefab!=null&&string.Equals(definition.spawnPrefab.name,item.itemProperties.spawnPrefab.name,StringComparison.Ordinal)));
  }
  static RecoveredItem Snapshot(GrabbableObject item)=>new RecoveredItem{Name=item.itemProperties.itemName,Prefab=item.itemProperties.spawnPrefab.name,ItemId=item.itemProperties.itemId,Data=item.GetItemDataToSave(),HasBattery=item.insertedBattery!=null,Charge=item.insertedBattery==null?0:item.insertedBattery.charge,ScrapValue=item.scrapValue,UsedUp=item.itemUsedUp};
  /// <summary>
  /// Maps each spawned item inside a spawned belt bag to that bag. If an item is listed in two
  /// bags, the last one found wins.
  /// </summary>
  Dictionary<ulong,BeltBagItem> BagParents(){
   var result=new Dictionary<ulong,BeltBagItem>();
   foreach(var networkObject in network.SpawnManager.SpawnedObjects.Values){
    if(networkObject==null||!networkObject.IsSpawned)continue;
    var bag=networkObject.GetComponent<BeltBagItem>();
    if(bag!=null&&bag.objectsInBag!=null)foreach(var child in bag.objectsInBag)if(child!=null&&child.NetworkObject!=null&&child.NetworkObject.IsSpawned)result[child.NetworkObjectId]=bag;
   }
   return result;
  }
  /// <summary>
  /// Computed by InventoryTraversal.Depth over the child-to-bag map. Collect sorts on it, highest
  /// first, so bag contents are tried before the bag that holds them.
  /// </summary>
  static int BagDepth(ulong id,Dictionary<ulong,BeltBagItem> parents){
   return InventoryTraversal.Depth(id,key=>parents.TryGetValue(key,out var bag)?bag.NetworkObjectId:(ulong?)null);
  }
  /// <summary>
  /// Each enclosing bag must be a spawned bag from the map and must itself be claimed.
  /// claims.CanCollect then decides, told whether the bag is the outermost one and is being held.
  /// </summary>
  bool CanRecoverAncestors(ulong id,Dictionary<ulong,BeltBagItem> parents,Dictionary<ulong,ulong> owners){
   return InventoryTraversal.AncestorsAllowed(id,
    key=>parents.TryGetValue(key,out var parent)?parent.NetworkObjectId:(ulong?)null,
    parentId=>{
     var actual=parents.Values.FirstOrDefault(bag=>bag!=null&&bag.NetworkObjectId==parentId);
     if(actual==null||!actual.NetworkObject.IsSpawned||!owners.ContainsKey(parentId))return false;
     bool heldRoot=!parents.ContainsKey(parentId)&&Held(actual);
     return claims.CanCollect(parentId,heldRoot,true);
    });
  }
  /// <summary>
  /// Refreshes observations first, then copies the claims so that changing them during the loop is
  /// safe. Each item that passes every check is saved before it is despawned. If the despawn fails,
  /// the bag slot and the save are rolled back.
  /// </summary>
  internal void Collect(string reason="departure"){
   if(!Host||!plugin.RecoveryEnabled||StartOfRound.Instance==null||!departureStarted)return;
   EnsureLoaded();
   if(saveFile==null||loadFailed){plugin.LogInfo("Collection skipped: recovery save unavailable.");return;}
   Observe();int collected=0,missing=0,held=0,ineligible=0,blockedBag=0;
   var bagParents=BagParents();
   var claimOwners=claims.Snapshot().ToDictionary(pair=>pair.Key,pair=>pair.Value);
   foreach(var claim in claimOwners.OrderByDescending(pair=>BagDepth(pair.Key,bagParents))){
    ulong id=claim.Key;
    if(!network.SpawnManager.SpawnedObjects.TryGetValue(id,out var networkObject)||networkObject==null){missing++;continue;}
    var item=networkObject.GetComponent<GrabbableObject>();bool inBag;BeltBagItem bag;
    inBag=bagParents.TryGetValue(id,out bag);
    if(item==null){missing++;continue;}
    if(!CanRecoverAncestors(id,bagParents,claimOwners)){blockedBag++;continue;}
    if(!inBag&&Held(item)){
     held++;plugin.LogInfo($"Collection blocked for {item.itemProperties.itemName}, id={id}: isHeld={item.isHeld}, enemyHeld={item.isHeldByEnemy}, holderDead={(item.playerHeldBy!=null?item.playerHeldBy.isPlayerDead.ToString():"none")}.");continue;
    }
    if(!Eligible(item)){
     ineligible++;plugin.LogInfo($"Collection excluded {item.itemProperties.itemName}, id={id}, type={item.GetType().Name}: not recognized as equipment/store item.");continue;
    }
    // Null entries are pruned first. A bag that still holds anything after its deeper contents
    // were tried is left in place.
    if(item is BeltBagItem biggerBag&&biggerBag.objectsInBag!=null){
     biggerBag.objectsInBag.RemoveAll(child=>child==null);
     if(biggerBag.objectsInBag.Count>0){blockedBag++;plugin.LogInfo("Leaving belt bag in place because some contents could not be recovered.");continue;}
    }
    string name=item.itemProperties.itemName;
    try{
     var record=Snapshot(item);
     contents.Add(record);
     // The record is saved before the original is touched, so a despawned original always has a
     // saved copy.
     try{Save();}catch{contents.Remove(record);throw;}
     int bagIndex=inBag&&bag!=null&&bag.objectsInBag!=null?bag.objectsInBag.IndexOf(item):-1;
     if(bagIndex>=0)bag.objectsInBag.RemoveAt(bagIndex);
     try{
      networkObject.Despawn(true);
      if(networkObject!=null&&networkObject.IsSpawned)throw new InvalidOperationException("Original item is still spawned; recovery cancelled.");
     }catch{
      // The index is clamped because the bag list may have shrunk since the removal.
      if(bagIndex>=0&&bag!=null&&item!=null)bag.objectsInBag.Insert(Math.Min(bagIndex,bag.objectsInBag.Count),item);
      contents.Remove(record);Save();throw;
     }
     queuedOriginals[id]=record;
     claims.Recovered(id);collected++;
     // Clients remove the item from their own copy of the bag list.
     if(inBag&&bag!=null)BroadcastBagRemove(bag.NetworkObjectId,id);
    }catch(Exception error){plugin.Error("Could not collect "+name,error);}
   }
   plugin.LogInfo($"Collection [{reason}]: claims={claimOwners.Count}, collected={collected}, queued={contents.Count}; skipped missing={missing}, held={held}, excluded={ineligible}, blockedBag={blockedBag}.");
  }
  /// <summary>
  /// Sends two ulongs, bag id then item id, in 16 bytes to every client except the host.
  /// </summary>
  void BroadcastBagRemove(ulong bagId,ulong itemId){
   using var buffer=new FastBufferWriter(16,Allocator.Temp);
   buffer.WriteValueSafe(in bagId);buffer.WriteValueSafe(in itemId);
   foreach(ulong client in network.ConnectedClientsIds) if(client!=network.LocalClientId) network.CustomMessagingManager.SendNamedMessage(BagRemoveMessage,client,buffer,NetworkDelivery.ReliableSequenced);
  }
  void ReceiveBagRemove(ulong sender,FastBufferReader reader){
   // Clients accept this only from the server. The item is matched by id, and null entries are
   // pruned at the same time.
   if(Host||sender!=NetworkManager.ServerClientId||!reader.TryBeginRead(16))return;
   reader.ReadValueSafe(out ulong bagId);reader.ReadValueSafe(out ulong itemId);
   if(network==null||!network.SpawnManager.SpawnedObjects.TryGetValue(bagId,out var bag))return;
   var belt=bag.GetComponent<BeltBagItem>();
   if(belt!=null&&belt.objectsInBag!=null)belt.objectsInBag.RemoveAll(item=>item==null||item.NetworkObjectId==itemId);
  }
  static Item Resolve(RecoveredItem record){
   // Items are matched by name and prefab; the saved item id only breaks ties.
   var matches=StartOfRound.Instance.allItemsList.itemsList.Where(
    i=>i!=null&&i.spawnPrefab!=null&&i.itemName==record.Name&&
       i.spawnPrefab.name==record.Prefab).ToArray();
   if(matches.Length==1)return matches[0];
   // Returns null when nothing matches, or when several items match and none has the saved id.
   return matches.FirstOrDefault(i=>i.itemId==record.ItemId);
  }
  /// <summary>
  /// Observes inventories and reconciles queued originals first, so items already back in play are
  /// not duplicated. An empty bin plays the empty sound with true.
  /// </summary>
  internal void Empty(Vector3 outlet){
   if(!Host||!plugin.CanEmptyBin)return;
   EnsureLoaded();
   if(loadFailed||saveFile==null){plugin.LogInfo("Empty request blocked: recovery save unavailable.");return;}
   Observe();
   ReconcileQueuedOriginals();
   plugin.LogInfo($"Emptying Lost and Found: {contents.Count} queued items.");
   if(contents.Count==0){plugin.PlayEmptySound(outlet+Vector3.up*.5f,true);return;}
   // Iterates over a copy because returned records are removed from the bin.
   int returned=0;var queue=contents.ToArray();
   for(int index=0;index<queue.Length;index++){
    var record=queue[index];
    // Skips a record whose original is still spawned, which can happen when cancelling it failed
    // to save.
    if(queuedOriginals.Any(pair=>ReferenceEquals(pair.Value,record)&&
      network.SpawnManager.SpawnedObjects.TryGetValue(pair.Key,out var original)&&
      original!=null&&original.IsSpawned))continue;
    var item=Resolve(record);
    if(item==null){plugin.LogInfo("Keeping unavailable item in Lost and Found: "+record.Name);continue;}
    GameObject spawned=null;bool committed=false;
    try{
     // Lays items out in 3 by 3 layers: x is (n%3-1)*0.1, z is ((n/3)%3)*0.1, and y rises 0.025
     // every 9 items. For example, n=10 gives x=0, y=0.025, z=0.
     var position=outlet+new Vector3((returned%3-1)*.1f,(returned/9)*.025f,((returned/3)%3)*.1f);
     spawned=UnityEngine.Object.Instantiate(item.spawnPrefab,position,Quaternion.Euler(item.restingRotation),StartOfRound.Instance.elevatorTransform);
     var grabbable=spawned.GetComponent<GrabbableObject>();var networkObject=spawned.GetComponent<NetworkObject>();
     if(grabbable==null||networkObject==null)throw new InvalidOperationException("Recovered prefab lacks native item/network components.");
     // The ship flags are set before Spawn.
     grabbable.isInShipRoom=grabbable.isInElevator=true;networkObject.Spawn();
     var state=new RestoredItem{Id=networkObject.NetworkObjectId,Ticket=Guid.NewGuid().ToString("N"),Item=record,Position=StartOfRound.Instance.elevatorTransform.InverseTransformPoint(position)};
     contents.Remove(record);
     // Once this save succeeds the return is committed. A later failure only loses the broadcast
     // and leaves the spawned item in place.
     try{Save();}catch{contents.Add(record);throw;}
     // The host also schedules its own copy, due 0.2 seconds later, and each return gets a fresh
     // ticket.
     committed=true;returned++;restored[state.Id]=state;pending[state.Id]=Time.unscaledTime+.2f;
     foreach(ulong client in network.ConnectedClientsIds)if(client!=network.LocalClientId)Send(client,state);
    }catch(Exception error){
     // An uncommitted spawn is despawned, or destroyed if it never spawned, so the record alone
     // remains in the bin.
     if(spawned!=null&&!committed){
      var spawnedObject=spawned.GetComponent<NetworkObject>();
      if(spawnedObject!=null&&spawnedObject.IsSpawned)spawnedObject.Despawn(true);
      else UnityEngine.Object.Destroy(spawned);
     }
     plugin.Error(committed?"Returned item but state broadcast failed: "+record.Name:"Could not return item; kept in bin: "+record.Name,error);
    }
   }
   if(BinSoundSamples.ShouldPlay(returned))plugin.PlayEmptySound(outlet+Vector3.up*.5f,false);
   plugin.LogInfo($"Lost and Found returned {returned} items; {contents.Count} remaining.");
  }
  /// <summary>
  /// A 4-byte length is followed by UTF-8 JSON. ReceiveRestored rejects payloads over 16 KiB.
  /// </summary>
  void Send(ulong client,RestoredItem state){
   var bytes=Encoding.UTF8.GetBytes(JsonUtility.ToJson(state));
   using var buffer=new FastBufferWriter(bytes.Length+4,Allocator.Temp);
   int length=bytes.Length;buffer.WriteValueSafe(in length);buffer.WriteBytesSafe(bytes);
   network.CustomMessagingManager.SendNamedMessage(RestoreMessage,client,buffer,NetworkDelivery.ReliableSequenced);
  }
  /// <summary>
  /// Sends each still-spawned, unheld restored item to one client, rebuilt from the live object's
  /// current state under the original ticket. Entries whose object is gone are dropped.
  /// </summary>
  internal void SendPending(ulong client){
   if(!Host)return;
   foreach(var entry in restored.ToArray()){
    if(!network.SpawnManager.SpawnedObjects.ContainsKey(entry.Key)){restored.Remove(entry.Key);continue;}
    var grabbable=network.SpawnManager.SpawnedObjects[entry.Key].GetComponent<GrabbableObject>();
    if(grabbable==null||grabbable.isHeld||grabbable.playerHeldBy!=null)continue;
    var state=new RestoredItem{Id=entry.Key,Ticket=entry.Value.Ticket,Item=Snapshot(grabbable),Position=StartOfRound.Instance.elevatorTransform.InverseTransformPoint(grabbable.transform.position)};
    Send(client,state);
   }
  }
  void ReceiveRestored(ulong sender,FastBufferReader reader){
   if(Host||sender!=NetworkManager.ServerClientId||!reader.TryBeginRead(4))return;
   // Length must be from 1 to 16384 bytes.
   reader.ReadValueSafe(out int length);if(length<1||length>16*1024||!reader.TryBeginRead(length))return;
   var bytes=new byte[length];reader.ReadBytesSafe(ref bytes,length);
   try{
    var state=JsonUtility.FromJson<RestoredItem>(Encoding.UTF8.GetString(bytes));
    if(state==null||state.Item==null||(applied.TryGetValue(state.Id,out string appliedTicket)&&appliedTicket==state.Ticket))return;
    // A re-sent state that is already pending keeps its earlier due time.
    restored[state.Id]=state;if(!pending.ContainsKey(state.Id))pending[state.Id]=Time.unscaledTime+.2f;
   }catch(Exception error){plugin.Error("Invalid recovered item state",error);}
  }
  /// <summary>
  /// Each entry waits until its due time. If its object has not spawned, it is kept for up to 30
  /// seconds past due. The entry is removed after one attempt, whether or not that attempt
  /// succeeds.
  /// </summary>
  internal void ApplyPending(){
   if(network==null||StartOfRound.Instance==null)return;
   foreach(var id in pending.ToArray().Select(e=>e.Key)){
    if(Time.unscaledTime<pending[id])continue;
    if(!network.SpawnManager.SpawnedObjects.TryGetValue(id,out var networkObject)){if(Time.unscaledTime>pending[id]+30)pending.Remove(id);continue;}
    var grabbable=networkObject.GetComponent<GrabbableObject>();
    if(grabbable==null){pending.Remove(id);continue;}
    try{
     var state=restored[id];var data=state.Item;
     grabbable.LoadItemSaveData(data.Data);grabbable.itemUsedUp=data.UsedUp;
     // A charge of zero or less produces an empty battery, and the charge is clamped to 0–1.
     if(data.HasBattery)grabbable.insertedBattery=new Battery(data.Charge<=0,Mathf.Clamp01(data.Charge));
     grabbable.SetScrapValue(data.ScrapValue);
     // Held items keep their position and only receive the saved data.
     if(!grabbable.isHeld&&grabbable.playerHeldBy==null){
      grabbable.transform.SetParent(StartOfRound.Instance.elevatorTransform,true);
      grabbable.transform.localPosition=state.Position;grabbable.parentObject=null;
      grabbable.isInShipRoom=grabbable.isInElevator=true;grabbable.isInFactory=false;
      grabbable.FallToGround(false);
     }
     applied[id]=state.Ticket;
    }catch(Exception error){plugin.Error("Could not restore all saved state for recovered item",error);}
    pending.Remove(id);
   }
  }
  /// <summary>
  /// Clears this player's per-life state so a later death is captured fresh. Existing claims are
  /// left in place.
  /// </summary>
  void ResumePlayer(ulong player){
   deathSnapshots.Revive(player);
   capturedDeaths.Remove(player);inventory.Remove(player);deathReports.Remove(player);
   plugin.LogInfo($"Client {player} revived: death-drop claims remain active until pickup or mission end.");
  }
  internal void Revived(){
   var round=StartOfRound.Instance;
   if(round==null||round.allPlayerScripts==null)return;
   foreach(var player in round.allPlayerScripts)if(player!=null&&!player.isPlayerDead){observedDead.Remove(player.actualClientId);ResumePlayer(player.actualClientId);}
  }
  internal void BeginMission(){
   if(Host)plugin.LogInfo($"New mission: clearing {claims.Snapshot().Length} old death-drop claims; {contents.Count} items remain saved in the bin.");
   EndRound();
  }
  /// <summary>
  /// Clears round tracking only. The bin, the save and restored-item state stay as they are.
  /// </summary>
  internal void EndRound(){
   departureStarted=false;
   queuedOriginals.Clear();observedDead.Clear();deathSnapshots.Clear();claims.Clear();inventory.Clear();capturedDeaths.Clear();lastHolder.Clear();deathReports.Clear();
  }
  /// <summary>
  /// Empties the bin and saves it, but only when the save loaded. Otherwise a save that could not
  /// be read would be overwritten.
  /// </summary>
  internal void Reset(){
   if(!Host)return;EnsureLoaded();if(loadFailed)return;
   contents.Clear();EndRound();
   try{Save();}catch(Exception error){plugin.Error("Could not clear recovery after ship reset",error);}
  }
  internal void Detach(){
   if(network!=null&&network.CustomMessagingManager!=null){network.CustomMessagingManager.UnregisterNamedMessageHandler(RestoreMessage);network.CustomMessagingManager.UnregisterNamedMessageHandler(DeathMessage);network.CustomMessagingManager.UnregisterNamedMessageHandler(BagRemoveMessage);}
   // Also forgets the save file, so the next EnsureLoaded reloads from disk.
   network=null;saveFile=null;contents.Clear();EndRound();restored.Clear();pending.Clear();applied.Clear();loadFailed=false;
  }
 }
}
