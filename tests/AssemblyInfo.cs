// LiteDB's shared BsonMapper.Global builds an entity type's mapping on first use without guarding its
// readers, so test classes touching the same entity types at once could see a half-built mapping.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
