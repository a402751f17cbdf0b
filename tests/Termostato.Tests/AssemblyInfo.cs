// MAUI keeps statics (Application.Current, routes, preferences): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
