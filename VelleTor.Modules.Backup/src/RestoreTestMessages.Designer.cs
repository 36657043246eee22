namespace VelleTor.Modules.Backup {
    
    /// <summary>
    ///  Mensagens do teste de restauração do backup.
    /// </summary>
    public static class RestoreTestMessages {
        /// <summary>
        ///  Prefixo comum a todos os códigos.
        /// </summary>
        public const string Prefix = "RST";
        
        /// <summary>
        ///  Não foi possível ler o destino de origem
        /// </summary>
        public const string SourceTargetUnavailable = "RST-1001";
        
        /// <summary>
        ///  Tempo máximo do teste inválido
        /// </summary>
        public const string MaxDurationInvalid = "RST-1002";
        
        /// <summary>
        ///  Teste de restauração
        /// </summary>
        public const string DefaultName = "RST-1010";
        
        /// <summary>
        ///  Restos de um teste anterior removidos
        /// </summary>
        public const string LeftoversRemoved = "RST-2001";
        
        /// <summary>
        ///  Restos de um teste anterior não removidos
        /// </summary>
        public const string LeftoversNotRemoved = "RST-2002";
        
        /// <summary>
        ///  Não foi possível verificar os restos de um teste anterior
        /// </summary>
        public const string LeftoversCheckFailed = "RST-2003";
        
        /// <summary>
        ///  Backup testado
        /// </summary>
        public const string Passed = "RST-2010";
        
        /// <summary>
        ///  Backup restaurado com diferenças na contagem de registros
        /// </summary>
        public const string RowCountsDiffer = "RST-2011";
        
        /// <summary>
        ///  Tabelas ausentes após a restauração
        /// </summary>
        public const string TableMissing = "RST-2012";
        
        /// <summary>
        ///  Sem contagem de registros de referência
        /// </summary>
        public const string NoRowCountSnapshot = "RST-2013";
        
        /// <summary>
        ///  Contagem de registros não comparável
        /// </summary>
        public const string RowCountsNotComparable = "RST-2014";
        
        /// <summary>
        ///  Nenhum backup do banco encontrado
        /// </summary>
        public const string NoBackupForDatabase = "RST-2015";
        
        /// <summary>
        ///  Sequência de backups incompleta
        /// </summary>
        public const string LogChainGap = "RST-2016";
        
        /// <summary>
        ///  Não foi possível remover o backup de teste
        /// </summary>
        public const string DropFailed = "RST-2020";
        
        /// <summary>
        ///  Nenhum destino de origem disponível
        /// </summary>
        public const string NoSourceTarget = "RST-2021";
        
        /// <summary>
        ///  Sem permissão na instância
        /// </summary>
        public const string NoPermission = "RST-2022";
        
        /// <summary>
        ///  Sem espaço suficiente na instância
        /// </summary>
        public const string DiskSpaceLow = "RST-2023";
        
        /// <summary>
        ///  Espaço da instância desconhecido
        /// </summary>
        public const string DiskSpaceUnknown = "RST-2024";
        
        /// <summary>
        ///  Soma de verificação divergente
        /// </summary>
        public const string ChecksumMismatch = "RST-2025";
        
        /// <summary>
        ///  CheckDB encontrou erros
        /// </summary>
        public const string CheckDbErrors = "RST-2026";
        
        /// <summary>
        ///  Tempo máximo do teste atingido
        /// </summary>
        public const string TimedOut = "RST-2027";
        
        /// <summary>
        ///  Backups não testados neste teste
        /// </summary>
        public const string NotTestedTimeUp = "RST-2028";
        
        /// <summary>
        ///  Espaço insuficiente para decriptar o backup
        /// </summary>
        public const string StagingSpaceLow = "RST-2029";
        
        /// <summary>
        ///  Arquivo adicionado após o backup completo
        /// </summary>
        public const string FileAddedAfterFull = "RST-2030";
        
        /// <summary>
        ///  Linha da prova no registro de envios do Monitor
        /// </summary>
        public const string ProofLine = "RST-2040";
        
        /// <summary>
        ///  Assunto da informação do teste de restauração do backup
        /// </summary>
        public const string ProofSubject = "RST-2041";
        
        /// <summary>
        ///  Introdução da prova -&gt; {0}: &quot;VelleTor&quot;; {1}: código do monitor; {2}: instância; {3}: banco; {4}: arquivo; {5}: data da cópia; {6}: restauração; {7}: resultado
        /// </summary>
        public const string ProofIntro = "RST-2042";
        
        public const string ProofCountsMatch = "RST-2043";
        
        public const string ProofCountsDiffer = "RST-2044";
        
        public const string ProofCountsSkipped = "RST-2045";
        
        public const string LogStart = "RST-3001";
        
        public const string LogLeftoversDropped = "RST-3002";
        
        public const string LogLeftoversNotDropped = "RST-3003";
        
        public const string LogPermissionOk = "RST-3004";
        
        public const string LogChain = "RST-3010";
        
        public const string LogChainFile = "RST-3011";
        
        public const string LogGap = "RST-3012";
        
        public const string LogTestDatabase = "RST-3013";
        
        public const string LogDownloadStart = "RST-3020";
        
        public const string LogDownloadDone = "RST-3021";
        
        public const string LogNoChecksum = "RST-3022";
        
        public const string LogDecrypted = "RST-3023";
        
        public const string LogRestoreStart = "RST-3030";
        
        public const string LogRestoreDone = "RST-3031";
        
        public const string LogSpaceOk = "RST-3032";
        
        public const string LogGrowth = "RST-3033";
        
        public const string LogCheckDbStart = "RST-3040";
        
        public const string LogCheckDbClean = "RST-3041";
        
        public const string LogCheckDbMessage = "RST-3042";
        
        public const string LogCompareStart = "RST-3050";
        
        public const string LogCompareDone = "RST-3051";
        
        public const string LogCountDiffers = "RST-3052";
        
        public const string LogTableMissing = "RST-3053";
        
        public const string LogNoSnapshot = "RST-3054";
        
        public const string LogCountsNotComparable = "RST-3055";
        
        public const string LogDropped = "RST-3060";
        
        public const string LogDropFailed = "RST-3061";
        
        public const string LogProofQueued = "RST-3070";
        
        /// <summary>
        ///   The ResourceManager instance used by this class.
        /// </summary>
        public static readonly global::System.Resources.ResourceManager Resources =
            new global::System.Resources.ResourceManager(
                "VelleTor.Modules.Backup.Resources.RestoreTestMessages",
                typeof(RestoreTestMessages).Assembly);
    }
}
