/*
 * Contract for a named batch component that carries its configuration and indexer IDs and creates
 * its indexers.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Components {
   public interface IBatchProcessorComponent {

       String Name { get; }

       void CreateIndexers();

       Configuration.IBatchConfiguration ComponentConfiguration { get; set; }

       List<String> IndexerIds { get; set; }
   }
   
}
