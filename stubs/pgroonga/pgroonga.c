/*
 * Stands in for the pgroonga full-text search module: an index access method that is
 * btree underneath, with the tokenizer/normalizer reloptions and pgroonga's settings.
 */
#include "postgres.h"

#include <limits.h>

#include "access/amapi.h"
#include "access/nbtree.h"
#include "access/reloptions.h"
#include "access/tableam.h"
#include "access/xloginsert.h"
#include "fmgr.h"
#include "miscadmin.h"
#include "nodes/execnodes.h"
#include "storage/bufmgr.h"
#include "utils/fmgrprotos.h"
#include "utils/guc.h"

PG_MODULE_MAGIC;

/* btree reads rd_options as BTOptions, so that layout comes first */
typedef struct PGrnOptions
{
	BTOptions	bt;
	int			tokenizerOffset;
	int			normalizerOffset;
} PGrnOptions;

static relopt_kind pgrnReloptKind;
static int	pgrnLockTimeout = 900000;
static int	pgrnLogType = 0;
static int	pgrnLogLevel = 3;

static const struct config_enum_entry logTypeEntries[] = {
	{"file", 0, false},
	{"windows_event_log", 1, false},
	{"postgresql", 2, false},
	{NULL, 0, false}
};

static const struct config_enum_entry logLevelEntries[] = {
	{"none", 0, false},
	{"emergency", 1, false},
	{"alert", 1, false},
	{"critical", 1, false},
	{"error", 1, false},
	{"warning", 2, false},
	{"notice", 3, false},
	{"info", 4, false},
	{"debug", 5, false},
	{"dump", 6, false},
	{NULL, 0, false}
};

void		_PG_init(void);

void
_PG_init(void)
{
	pgrnReloptKind = add_reloption_kind();
	add_string_reloption(pgrnReloptKind, "tokenizer", "Tokenizer name",
						 "", NULL, AccessExclusiveLock);
	add_string_reloption(pgrnReloptKind, "normalizer", "Normalizer name",
						 "", NULL, AccessExclusiveLock);

	DefineCustomIntVariable("pgroonga.lock_timeout", "Lock timeout in milliseconds.",
							NULL, &pgrnLockTimeout, 900000, 0, INT_MAX,
							PGC_USERSET, 0, NULL, NULL, NULL);
	DefineCustomEnumVariable("pgroonga.log_type", "Log output type.",
							 NULL, &pgrnLogType, 0, logTypeEntries,
							 PGC_SUSET, 0, NULL, NULL, NULL);
	DefineCustomEnumVariable("pgroonga.log_level", "Log level.",
							 NULL, &pgrnLogLevel, 3, logLevelEntries,
							 PGC_USERSET, 0, NULL, NULL, NULL);
	MarkGUCPrefixReserved("pgroonga");
}

static bytea *
pgroonga_options(Datum reloptions, bool validate)
{
	static const relopt_parse_elt table[] = {
		{"tokenizer", RELOPT_TYPE_STRING, offsetof(PGrnOptions, tokenizerOffset)},
		{"normalizer", RELOPT_TYPE_STRING, offsetof(PGrnOptions, normalizerOffset)},
	};
	PGrnOptions *options;

	options = (PGrnOptions *) build_reloptions(reloptions, validate, pgrnReloptKind,
											   sizeof(PGrnOptions), table,
											   lengthof(table));
	if (options)
	{
		options->bt.fillfactor = BTREE_DEFAULT_FILLFACTOR;
		options->bt.vacuum_cleanup_index_scale_factor = -1;
		options->bt.deduplicate_items = true;
	}
	return (bytea *) options;
}

typedef struct PGrnBuildState
{
	Relation	heap;
	IndexInfo  *indexInfo;
	double		count;
} PGrnBuildState;

static void
pgroonga_build_callback(Relation index, ItemPointer tid, Datum *values,
						bool *isnull, bool tupleIsAlive, void *state)
{
	PGrnBuildState *bs = (PGrnBuildState *) state;

	btinsert(index, values, isnull, tid, bs->heap, UNIQUE_CHECK_NO, false, bs->indexInfo);
	bs->count++;
}

/*
 * btbuild sorts through code that accepts only btree's own access method, so the index
 * is built as an empty btree that every row is then inserted into.
 */
static IndexBuildResult *
pgroonga_build(Relation heap, Relation index, IndexInfo *indexInfo)
{
	PGrnBuildState bs = {heap, indexInfo, 0};
	IndexBuildResult *result;
	bool		allequalimage = _bt_allequalimage(index, false);
	Buffer		metabuf;
	double		heapCount;

	if (RelationGetNumberOfBlocks(index) != 0)
		elog(ERROR, "index \"%s\" already contains data", RelationGetRelationName(index));

	metabuf = ReadBuffer(index, P_NEW);
	LockBuffer(metabuf, BUFFER_LOCK_EXCLUSIVE);
	START_CRIT_SECTION();
	_bt_initmetapage(BufferGetPage(metabuf), P_NONE, 0, allequalimage);
	MarkBufferDirty(metabuf);
	if (RelationNeedsWAL(index))
		log_newpage_buffer(metabuf, true);
	END_CRIT_SECTION();
	UnlockReleaseBuffer(metabuf);

	heapCount = table_index_build_scan(heap, index, indexInfo, true, true,
									   pgroonga_build_callback, &bs, NULL);

	result = (IndexBuildResult *) palloc(sizeof(IndexBuildResult));
	result->heap_tuples = heapCount;
	result->index_tuples = bs.count;
	return result;
}

PG_FUNCTION_INFO_V1(pgroonga_handler);

Datum
pgroonga_handler(PG_FUNCTION_ARGS)
{
	IndexAmRoutine *routine;

	routine = (IndexAmRoutine *) DatumGetPointer(DirectFunctionCall1(bthandler, (Datum) 0));
	routine->amoptions = pgroonga_options;
	routine->ambuild = pgroonga_build;
	/* uniqueness checks and CLUSTER also go through btree-only sorting */
	routine->amcanunique = false;
	routine->amclusterable = false;
	PG_RETURN_POINTER(routine);
}
