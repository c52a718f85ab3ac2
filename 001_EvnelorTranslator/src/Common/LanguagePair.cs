using System.IO;

namespace Evnelor.Translator.Common
{
    /// <summary>
    /// An offline translation direction and its model files. Language pack 2 (ExportModelDir
    /// set) uses the export folder and the two SentencePiece models; the older pack uses the model
    /// and its phrase table. Empty paths count as missing, as the pairs file stores them.
    /// </summary>
    public class LanguagePair
    {
        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
        public string ModelPath { get; set; }
        public string PtTablePath { get; set; }
        public string ExportModelDir { get; set; }
        public string FromSpmModel { get; set; }
        public string ToSpmModel { get; set; }
        public string ArpaCPath { get; set; }
        public string PhraseTableCPath { get; set; }
        public string WeightsCPath { get; set; }

        /// <summary>
        /// The en→target pair used after this one when translating through English.
        /// </summary>
        public LanguagePair LinkedPair { get; set; }

        public bool IsLangPack2Used => !string.IsNullOrEmpty(ExportModelDir);

        public bool IsValid => !string.IsNullOrEmpty(SourceLanguage) && !string.IsNullOrEmpty(TargetLanguage) &&
                               (IsLangPack2Used
                                   ? !string.IsNullOrEmpty(FromSpmModel) && !string.IsNullOrEmpty(ToSpmModel)
                                   : !string.IsNullOrEmpty(ModelPath) && !string.IsNullOrEmpty(PtTablePath));

        public bool CheckFilesExisted() => IsValid &&
                                           (IsLangPack2Used
                                               ? Directory.Exists(ExportModelDir) && File.Exists(FromSpmModel) && File.Exists(ToSpmModel)
                                               : File.Exists(ModelPath) && File.Exists(PtTablePath));

        public override bool Equals(object obj) =>
            obj is LanguagePair p && p.SourceLanguage == SourceLanguage && p.TargetLanguage == TargetLanguage &&
            p.ModelPath == ModelPath && p.PtTablePath == PtTablePath && p.ExportModelDir == ExportModelDir &&
            p.FromSpmModel == FromSpmModel && p.ToSpmModel == ToSpmModel && Equals(p.LinkedPair, LinkedPair);

        public override int GetHashCode() => (SourceLanguage + "-" + TargetLanguage).GetHashCode();

        public override string ToString() => $"{SourceLanguage}-{TargetLanguage}";
    }
}
