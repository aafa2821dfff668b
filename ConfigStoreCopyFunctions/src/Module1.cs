/*
 * Each method passes its two pointers of one SConfigStore type to cerd, cast to CMObject pointers,
 * and then returns the first pointer unchanged. The methods share no state and do not depend on
 * one another, so they can be called in any order. The only per-type work is picking a method
 * whose parameter and return types match; everything after that goes through the single cerd entry
 * point. Types come from the SIppbxServer, SSecurity and SPortManager namespaces.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using SConfigStore;
using SConfigStore.SIppbxServer;
using SConfigStore.SSecurity;
using SConfigStore.SPortManager;
using SConfigStore.SSimpleTypes;

internal partial class Module1
{

    /// <summary>
    /// The method works in two steps. First it hands o and r to cerd, both reinterpreted as
    /// CMObject pointers. Then it returns o itself, so a caller can write p = blft(p, q) or nest
    /// the call inside a larger expression and still hold the first argument. For example, with o
    /// at address A and r at address B, the result is A, and r is never returned. The method checks
    /// neither pointer for null and does not compare o with r. Null or identical pointers behave
    /// exactly as cerd handles them.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMPortPublicNumberEntryCollection* blft(SConfigStore.SIppbxServer.CMPortPublicNumberEntryCollection* o, SConfigStore.SIppbxServer.CMPortPublicNumberEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// An explicit cast from one pointer type to another compiles for any pair of pointer types and
    /// is not checked at run time. Reinterpreting a CMPortPublicNumberEntrySortableCollection
    /// pointer as a CMObject pointer therefore relies on the struct being usable through a CMObject
    /// pointer. Changing the parameter type here would still compile, so a mismatch would show up
    /// only when cerd runs.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMPortPublicNumberEntrySortableCollection* blfw(SConfigStore.SIppbxServer.CMPortPublicNumberEntrySortableCollection* o, SConfigStore.SIppbxServer.CMPortPublicNumberEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// This has the same shape as the collection methods above, applied to a single selection entry
    /// rather than a collection. The return value is the o pointer the caller supplied, not
    /// anything produced by cerd.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMPortSelectionEntry* blfz(SConfigStore.SIppbxServer.CMPortSelectionEntry* o, SConfigStore.SIppbxServer.CMPortSelectionEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The cerd call's own result, if it has one, is discarded. The caller always gets back o, so
    /// any success or failure signal from cerd does not reach callers of this method.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMPortSelectionPrimaryCollection* blgc(SConfigStore.SIppbxServer.CMPortSelectionPrimaryCollection* o, SConfigStore.SIppbxServer.CMPortSelectionPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMPortSelectionEntrySortableCollection* blgf(SConfigStore.SIppbxServer.CMPortSelectionEntrySortableCollection* o, SConfigStore.SIppbxServer.CMPortSelectionEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The argument order matters: o is both the first value passed to cerd and the value returned,
    /// while r is only ever the second argument. Swapping the two at a call site changes what cerd
    /// receives and which pointer comes back.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMGenericNumberFormatProfile* blgi(SConfigStore.SIppbxServer.CMGenericNumberFormatProfile* o, SConfigStore.SIppbxServer.CMGenericNumberFormatProfile* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMGenericProviderProfile* blgl(SConfigStore.SIppbxServer.CMGenericProviderProfile* o, SConfigStore.SIppbxServer.CMGenericProviderProfile* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The type name is used exactly as the SIppbxServer namespace spells it. Renaming the
    /// parameter type here requires the declared type to carry the same name, or the method will
    /// not compile.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMNumberRelpacementCollection* blgo(SConfigStore.SIppbxServer.CMNumberRelpacementCollection* o, SConfigStore.SIppbxServer.CMNumberRelpacementCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNumberMappingEntry* blgr(SConfigStore.SIppbxServer.CMNumberMappingEntry* o, SConfigStore.SIppbxServer.CMNumberMappingEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNumberMappingPrimaryCollection* blgu(SConfigStore.SIppbxServer.CMNumberMappingPrimaryCollection* o, SConfigStore.SIppbxServer.CMNumberMappingPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// Each wrapper is strongly typed. Passing a pointer to a different SConfigStore struct is a
    /// compile error unless the caller casts it first, which keeps the o and r types matched before
    /// they are widened to CMObject.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMNumberMappingEntrySortableCollection* blgx(SConfigStore.SIppbxServer.CMNumberMappingEntrySortableCollection* o, SConfigStore.SIppbxServer.CMNumberMappingEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNamesByNumberEntry* blha(SConfigStore.SIppbxServer.CMNamesByNumberEntry* o, SConfigStore.SIppbxServer.CMNamesByNumberEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNamesByNumberPrimaryCollection* blhd(SConfigStore.SIppbxServer.CMNamesByNumberPrimaryCollection* o, SConfigStore.SIppbxServer.CMNamesByNumberPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNamesByNumberEntrySortableCollection* blhg(SConfigStore.SIppbxServer.CMNamesByNumberEntrySortableCollection* o, SConfigStore.SIppbxServer.CMNamesByNumberEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The user entry wrapper follows the same pattern as the others: delegate to cerd, then return
    /// o. Because the method is static and keeps no fields, two threads calling it touch only what
    /// the pointers reference, and any contention over that memory is up to the callers and cerd.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMUserEntry* blhj(SConfigStore.SIppbxServer.CMUserEntry* o, SConfigStore.SIppbxServer.CMUserEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMUserPrimaryCollection* blhm(SConfigStore.SIppbxServer.CMUserPrimaryCollection* o, SConfigStore.SIppbxServer.CMUserPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMUserEntrySortableCollection* blhp(SConfigStore.SIppbxServer.CMUserEntrySortableCollection* o, SConfigStore.SIppbxServer.CMUserEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// This is the list variant of the user types, next to the entry, primary collection and
    /// sortable collection wrappers above. Each variant gets its own method only because C# pointer
    /// parameters must name one concrete struct type.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMUserEntryList* blhs(SConfigStore.SIppbxServer.CMUserEntryList* o, SConfigStore.SIppbxServer.CMUserEntryList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMGroupEntry* blhv(SConfigStore.SIppbxServer.CMGroupEntry* o, SConfigStore.SIppbxServer.CMGroupEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMLocationEntry* blhy(SConfigStore.SIppbxServer.CMLocationEntry* o, SConfigStore.SIppbxServer.CMLocationEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMLocationPrimaryCollection* blib(SConfigStore.SIppbxServer.CMLocationPrimaryCollection* o, SConfigStore.SIppbxServer.CMLocationPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMLocationEntrySortableCollection* blie(SConfigStore.SIppbxServer.CMLocationEntrySortableCollection* o, SConfigStore.SIppbxServer.CMLocationEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMPublicAccessPrefixEntry* blih(SConfigStore.SIppbxServer.CMPublicAccessPrefixEntry* o, SConfigStore.SIppbxServer.CMPublicAccessPrefixEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMPublicAccessPrefixEntryCollection* blik(SConfigStore.SIppbxServer.CMPublicAccessPrefixEntryCollection* o, SConfigStore.SIppbxServer.CMPublicAccessPrefixEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMPublicAccessPrefixEntrySortableCollection* blin(SConfigStore.SIppbxServer.CMPublicAccessPrefixEntrySortableCollection* o, SConfigStore.SIppbxServer.CMPublicAccessPrefixEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMInternalNumberEntry* bliq(SConfigStore.SIppbxServer.CMInternalNumberEntry* o, SConfigStore.SIppbxServer.CMInternalNumberEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMInternalNumberEntryCollection* blit(SConfigStore.SIppbxServer.CMInternalNumberEntryCollection* o, SConfigStore.SIppbxServer.CMInternalNumberEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMInternalNumberEntrySortableCollection* bliw(SConfigStore.SIppbxServer.CMInternalNumberEntrySortableCollection* o, SConfigStore.SIppbxServer.CMInternalNumberEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// o and r are used only in the cast expressions and the return statement. Nothing is read from
    /// or written through either pointer directly in this method.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMParallelCallEntry* bliz(SConfigStore.SIppbxServer.CMParallelCallEntry* o, SConfigStore.SIppbxServer.CMParallelCallEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMParallelCallEntryCollection* bljc(SConfigStore.SIppbxServer.CMParallelCallEntryCollection* o, SConfigStore.SIppbxServer.CMParallelCallEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMParallelCallEntrySortableCollection* bljf(SConfigStore.SIppbxServer.CMParallelCallEntrySortableCollection* o, SConfigStore.SIppbxServer.CMParallelCallEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMRedialItemEntry* blji(SConfigStore.SIppbxServer.CMRedialItemEntry* o, SConfigStore.SIppbxServer.CMRedialItemEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMRedialItemEntrySortableCollection* bljl(SConfigStore.SIppbxServer.CMRedialItemEntrySortableCollection* o, SConfigStore.SIppbxServer.CMRedialItemEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMRedialItemPrimaryCollection* bljo(SConfigStore.SIppbxServer.CMRedialItemPrimaryCollection* o, SConfigStore.SIppbxServer.CMRedialItemPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMRecordingCodecEntry* bljr(SConfigStore.SIppbxServer.CMRecordingCodecEntry* o, SConfigStore.SIppbxServer.CMRecordingCodecEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMRecordingCodecList* blju(SConfigStore.SIppbxServer.CMRecordingCodecList* o, SConfigStore.SIppbxServer.CMRecordingCodecList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMMatchingNumberOwnerRequest* bljx(SConfigStore.SIppbxServer.CMMatchingNumberOwnerRequest* o, SConfigStore.SIppbxServer.CMMatchingNumberOwnerRequest* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMMatchingNumberOwnerRequestList* blka(SConfigStore.SIppbxServer.CMMatchingNumberOwnerRequestList* o, SConfigStore.SIppbxServer.CMMatchingNumberOwnerRequestList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The round robin list is handled the same way as the other lists. No ordering or position
    /// state is touched here, and only cerd sees the contents.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMSIppbxServerFacadeRoundRobinList* blkd(SConfigStore.SIppbxServer.CMSIppbxServerFacadeRoundRobinList* o, SConfigStore.SIppbxServer.CMSIppbxServerFacadeRoundRobinList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMEnabledCRMRuleEntry* blkg(SConfigStore.SIppbxServer.CMEnabledCRMRuleEntry* o, SConfigStore.SIppbxServer.CMEnabledCRMRuleEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMEnabledCRMRuleEntryCollection* blkj(SConfigStore.SIppbxServer.CMEnabledCRMRuleEntryCollection* o, SConfigStore.SIppbxServer.CMEnabledCRMRuleEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMEnabledCRMRuleEntrySortableCollection* blkm(SConfigStore.SIppbxServer.CMEnabledCRMRuleEntrySortableCollection* o, SConfigStore.SIppbxServer.CMEnabledCRMRuleEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntry* blkp(SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntry* o, SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntryCollection* blks(SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntryCollection* o, SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntrySortableCollection* blkv(SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntrySortableCollection* o, SConfigStore.SIppbxServer.CMMobileIdentificationNumberEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The sync ports view group repeats the entry, primary collection and sortable collection
    /// triple used by several other groups in this file, with one wrapper for each struct type.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMSyncPortsViewEntry* blky(SConfigStore.SIppbxServer.CMSyncPortsViewEntry* o, SConfigStore.SIppbxServer.CMSyncPortsViewEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMSyncPortsViewPrimaryCollection* bllb(SConfigStore.SIppbxServer.CMSyncPortsViewPrimaryCollection* o, SConfigStore.SIppbxServer.CMSyncPortsViewPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMSyncPortsViewEntrySortableCollection* blle(SConfigStore.SIppbxServer.CMSyncPortsViewEntrySortableCollection* o, SConfigStore.SIppbxServer.CMSyncPortsViewEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMConnectedSiteEntry* bllh(SConfigStore.SIppbxServer.CMConnectedSiteEntry* o, SConfigStore.SIppbxServer.CMConnectedSiteEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMConnectedSitePrimaryCollection* bllk(SConfigStore.SIppbxServer.CMConnectedSitePrimaryCollection* o, SConfigStore.SIppbxServer.CMConnectedSitePrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMConnectedSiteEntrySortableCollection* blln(SConfigStore.SIppbxServer.CMConnectedSiteEntrySortableCollection* o, SConfigStore.SIppbxServer.CMConnectedSiteEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMUserNumberMappingList* bllq(SConfigStore.SIppbxServer.CMUserNumberMappingList* o, SConfigStore.SIppbxServer.CMUserNumberMappingList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The context pointer goes to cerd unchanged apart from its static type. No fields of the
    /// context are inspected or adjusted first.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMAddressResolutionContext* bllt(SConfigStore.SIppbxServer.CMAddressResolutionContext* o, SConfigStore.SIppbxServer.CMAddressResolutionContext* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMCPinger* bllw(SConfigStore.SIppbxServer.CMCPinger* o, SConfigStore.SIppbxServer.CMCPinger* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNumberPossibleHitsResult* bllz(SConfigStore.SIppbxServer.CMNumberPossibleHitsResult* o, SConfigStore.SIppbxServer.CMNumberPossibleHitsResult* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The data cache struct is passed by pointer, so the method copies no struct value. Only the
    /// two addresses are reinterpreted and forwarded.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMDataCache* blmc(SConfigStore.SIppbxServer.CMDataCache* o, SConfigStore.SIppbxServer.CMDataCache* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMDataCacheMem* blmf(SConfigStore.SIppbxServer.CMDataCacheMem* o, SConfigStore.SIppbxServer.CMDataCacheMem* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMSipCredentialsList* blmi(SConfigStore.SIppbxServer.CMSipCredentialsList* o, SConfigStore.SIppbxServer.CMSipCredentialsList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMForwardingConfigParameters* blml(SConfigStore.SIppbxServer.CMForwardingConfigParameters* o, SConfigStore.SIppbxServer.CMForwardingConfigParameters* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMDataCacheUaCsta* blmo(SConfigStore.SIppbxServer.CMDataCacheUaCsta* o, SConfigStore.SIppbxServer.CMDataCacheUaCsta* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMUserEntryUaCsta* blmr(SConfigStore.SIppbxServer.CMUserEntryUaCsta* o, SConfigStore.SIppbxServer.CMUserEntryUaCsta* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNumMessages* blmu(SConfigStore.SIppbxServer.CMNumMessages* o, SConfigStore.SIppbxServer.CMNumMessages* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMCallDetailRecordFileMetaData* blmx(SConfigStore.SIppbxServer.CMCallDetailRecordFileMetaData* o, SConfigStore.SIppbxServer.CMCallDetailRecordFileMetaData* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The call detail record wrapper has the same contract as its metadata neighbour above: cerd
    /// gets o and r, and the caller gets o back.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMCallDetailRecord* blna(SConfigStore.SIppbxServer.CMCallDetailRecord* o, SConfigStore.SIppbxServer.CMCallDetailRecord* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMUserLorveniaDevice* blnd(SConfigStore.SIppbxServer.CMUserLorveniaDevice* o, SConfigStore.SIppbxServer.CMUserLorveniaDevice* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMLorveniaDeviceInfoList* blng(SConfigStore.SIppbxServer.CMLorveniaDeviceInfoList* o, SConfigStore.SIppbxServer.CMLorveniaDeviceInfoList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMLorveniaDeviceInfo* blnj(SConfigStore.SIppbxServer.CMLorveniaDeviceInfo* o, SConfigStore.SIppbxServer.CMLorveniaDeviceInfo* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMProvisioningSettings* blnm(SConfigStore.SIppbxServer.CMProvisioningSettings* o, SConfigStore.SIppbxServer.CMProvisioningSettings* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMUserSoftwareDevice* blnp(SConfigStore.SIppbxServer.CMUserSoftwareDevice* o, SConfigStore.SIppbxServer.CMUserSoftwareDevice* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMServiceSettings* blns(SConfigStore.SIppbxServer.CMServiceSettings* o, SConfigStore.SIppbxServer.CMServiceSettings* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMCallParty* blnv(SConfigStore.SIppbxServer.CMCallParty* o, SConfigStore.SIppbxServer.CMCallParty* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMSipUserAgentInfo* blny(SConfigStore.SIppbxServer.CMSipUserAgentInfo* o, SConfigStore.SIppbxServer.CMSipUserAgentInfo* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMSipUserAgentRegExpressionInfo* blob(SConfigStore.SIppbxServer.CMSipUserAgentRegExpressionInfo* o, SConfigStore.SIppbxServer.CMSipUserAgentRegExpressionInfo* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMNewTrunkRecordingParam* bloe(SConfigStore.SIppbxServer.CMNewTrunkRecordingParam* o, SConfigStore.SIppbxServer.CMNewTrunkRecordingParam* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The list wrapper here and the single-item wrapper below keep separate entry points. A list
    /// pointer cannot be passed where a single membership pointer is expected without an explicit
    /// cast.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMMembershipList* bloh(SConfigStore.SIppbxServer.CMMembershipList* o, SConfigStore.SIppbxServer.CMMembershipList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMMembership* blok(SConfigStore.SIppbxServer.CMMembership* o, SConfigStore.SIppbxServer.CMMembership* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMCalendarBasedRoutingInfo* blon(SConfigStore.SIppbxServer.CMCalendarBasedRoutingInfo* o, SConfigStore.SIppbxServer.CMCalendarBasedRoutingInfo* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMServiceSettingList* bloq(SConfigStore.SIppbxServer.CMServiceSettingList* o, SConfigStore.SIppbxServer.CMServiceSettingList* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// For both persistent script variable types, this wrapper and the query parameters one below,
    /// the returned pointer is o, which lets a caller chain the result into a following call that
    /// takes the same type.
    /// </summary>
    internal static unsafe SConfigStore.SIppbxServer.CMPersistentScriptVariable* blot(SConfigStore.SIppbxServer.CMPersistentScriptVariable* o, SConfigStore.SIppbxServer.CMPersistentScriptVariable* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SIppbxServer.CMPersistentScriptVariableQueryParameters* blow(SConfigStore.SIppbxServer.CMPersistentScriptVariableQueryParameters* o, SConfigStore.SIppbxServer.CMPersistentScriptVariableQueryParameters* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The SSecurity namespace starts here. This wrapper treats CMRoleEnum like every other struct
    /// in the file, reinterpreting its pointer as a CMObject pointer for cerd without any check.
    /// </summary>
    internal static unsafe SConfigStore.SSecurity.CMRoleEnum* bloz(SConfigStore.SSecurity.CMRoleEnum* o, SConfigStore.SSecurity.CMRoleEnum* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The role types follow the same entry, primary collection and sortable collection pattern as
    /// the SIppbxServer groups. Only the namespace qualifier differs.
    /// </summary>
    internal static unsafe SConfigStore.SSecurity.CMRoleEntry* blpc(SConfigStore.SSecurity.CMRoleEntry* o, SConfigStore.SSecurity.CMRoleEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SSecurity.CMRolePrimaryCollection* blpf(SConfigStore.SSecurity.CMRolePrimaryCollection* o, SConfigStore.SSecurity.CMRolePrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SSecurity.CMRoleEntrySortableCollection* blpi(SConfigStore.SSecurity.CMRoleEntrySortableCollection* o, SConfigStore.SSecurity.CMRoleEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// Role member entries get their own entry, collection and sortable collection wrappers,
    /// distinct from the role entry wrappers above. Each one forwards to cerd the same way.
    /// </summary>
    internal static unsafe SConfigStore.SSecurity.CMRoleMemberEntry* blpl(SConfigStore.SSecurity.CMRoleMemberEntry* o, SConfigStore.SSecurity.CMRoleMemberEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SSecurity.CMRoleMemberEntryCollection* blpo(SConfigStore.SSecurity.CMRoleMemberEntryCollection* o, SConfigStore.SSecurity.CMRoleMemberEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SSecurity.CMRoleMemberEntrySortableCollection* blpr(SConfigStore.SSecurity.CMRoleMemberEntrySortableCollection* o, SConfigStore.SSecurity.CMRoleMemberEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The password policy wrapper returns o after cerd. No policy values are examined in this
    /// method, so any rule about their contents is up to cerd or the caller.
    /// </summary>
    internal static unsafe SConfigStore.SSecurity.CMPasswordPolicy* blpu(SConfigStore.SSecurity.CMPasswordPolicy* o, SConfigStore.SSecurity.CMPasswordPolicy* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The SPortManager namespace starts here. The facade pointer goes through the same cast and
    /// return steps as the data-entry types.
    /// </summary>
    internal static unsafe SConfigStore.SPortManager.CMPortManagerFacade* blpx(SConfigStore.SPortManager.CMPortManagerFacade* o, SConfigStore.SPortManager.CMPortManagerFacade* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SPortManager.CMPortPrimaryCollection* blqa(SConfigStore.SPortManager.CMPortPrimaryCollection* o, SConfigStore.SPortManager.CMPortPrimaryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The port entry wrapper sits between the primary collection and sortable collection wrappers.
    /// Its order in the file has no effect, because each method stands alone.
    /// </summary>
    internal static unsafe SConfigStore.SPortManager.CMPortEntry* blqd(SConfigStore.SPortManager.CMPortEntry* o, SConfigStore.SPortManager.CMPortEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SPortManager.CMPortEntrySortableCollection* blqg(SConfigStore.SPortManager.CMPortEntrySortableCollection* o, SConfigStore.SPortManager.CMPortEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The port parameter wrappers take the same pointer type for both arguments, so o and r always
    /// share a declared type even after both are widened to CMObject.
    /// </summary>
    internal static unsafe SConfigStore.SPortManager.CMPortParameterEntry* blqj(SConfigStore.SPortManager.CMPortParameterEntry* o, SConfigStore.SPortManager.CMPortParameterEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SPortManager.CMPortParameterEntryCollection* blqm(SConfigStore.SPortManager.CMPortParameterEntryCollection* o, SConfigStore.SPortManager.CMPortParameterEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SPortManager.CMPortParameterEntrySortableCollection* blqp(SConfigStore.SPortManager.CMPortParameterEntrySortableCollection* o, SConfigStore.SPortManager.CMPortParameterEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// The bundle parameter types get their own three wrappers, separate from the plain port
    /// parameter ones above, since their pointer types differ.
    /// </summary>
    internal static unsafe SConfigStore.SPortManager.CMPortBundleParameterEntry* blqs(SConfigStore.SPortManager.CMPortBundleParameterEntry* o, SConfigStore.SPortManager.CMPortBundleParameterEntry* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    internal static unsafe SConfigStore.SPortManager.CMPortBundleParameterEntryCollection* blqv(SConfigStore.SPortManager.CMPortBundleParameterEntryCollection* o, SConfigStore.SPortManager.CMPortBundleParameterEntryCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }

    /// <summary>
    /// This is the last wrapper and has the same contract as all the others: o and r are forwarded
    /// to cerd as CMObject pointers, and o is returned unchanged. Null and aliased pointers are
    /// left entirely to cerd.
    /// </summary>
    internal static unsafe SConfigStore.SPortManager.CMPortBundleParameterEntrySortableCollection* blqy(SConfigStore.SPortManager.CMPortBundleParameterEntrySortableCollection* o, SConfigStore.SPortManager.CMPortBundleParameterEntrySortableCollection* r) { cerd((CMObject*)o, (CMObject*)r); return o; }
}
