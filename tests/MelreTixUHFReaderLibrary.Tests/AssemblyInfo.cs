// i test condividono porte e lo stand-in del bus CAN: uno alla volta
[assembly: CollectionBehavior(DisableTestParallelization = true)]
