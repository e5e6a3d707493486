/*
 * Private nested data types that one restore pass uses to compare images in a rebuilt document
 * with recorded ones. ImageContext records where an image sits in the package and document
 * structure. ImageRestoreCandidate holds that context plus per-criterion match flags and
 * distances, and combines them into grouped checks and a rank. ReplacementOutputPaths groups the
 * three output paths of one replacement.
 */
using SELVOTEC.Core.Models;
using DocumentFormat.OpenXml.Packaging;

namespace SELVOTEC.Core.Services
{
    public partial class DocumentProcessingService : IDocumentProcessingService
    {
        /// <summary>
        /// Locates one image: its owning part and relationship, its story and container path, any
        /// embedding program or package, its layout, and its position among objects.
        /// </summary>
        private class ImageContext
        {
            public OpenXmlPart ParentPart { get; set; }

            public ImagePart ImagePart { get; set; }

            public string RelationshipId { get; set; }

            public string RelationKey { get; set; }

            public string PartUri { get; set; }

            public string StoryType { get; set; }

            public string ContainerPath { get; set; }

            public string ContainerKind { get; set; }

            public string EmbeddedProgramId { get; set; }

            public string EmbeddedPackageExtension { get; set; }

            public string ObjectType { get; set; }

            public DiffImageLayout Layout { get; set; }

            public int ObjectIndex { get; set; }
        }

        /// <summary>
        /// Scores one ImageContext against a recorded image; each flag is one criterion.
        /// </summary>
        private class ImageRestoreCandidate
        {
            public ImageContext Image { get; set; }

            public bool IsProcessed { get; set; }

            public bool StoryMatches { get; set; }

            public bool ContainerKindMatches { get; set; }

            public bool EmbeddedProgramMatches { get; set; }

            public bool EmbeddedPackageMatches { get; set; }

            public bool ObjectTypeMatches { get; set; }

            public bool ObjectTypeCompatible { get; set; }

            public bool LayoutMatches { get; set; }

            public bool ContentMatches { get; set; }

            public bool SkipContentVerification { get; set; }

            /// <summary>
            /// int.MaxValue is the exact-match value that ContainerPathMatches tests for.
            /// </summary>
            public int PathSimilarity { get; set; }

            /// <summary>
            /// Feeds ObjectIndexMatches and Rank; a distance of 0 is the recorded index.
            /// </summary>
            public int ObjectIndexDistance { get; set; }

            // Container kind, embedded program and embedded package all agree.
            public bool SignatureMatches => ContainerKindMatches && EmbeddedProgramMatches && EmbeddedPackageMatches;

            // Story and object type agree with the restore policy.
            public bool PolicyMatches => StoryMatches && ObjectTypeCompatible;

            // The container path matches exactly.
            public bool ContainerPathMatches => PathSimilarity == int.MaxValue;

            // The object index is the recorded one.
            public bool ObjectIndexMatches => ObjectIndexDistance == 0;

            // Negative for an unprocessed image, nearer zero the nearer its object index; 0 once processed.
            public int Rank => IsProcessed ? 0 : -1 - Math.Min(ObjectIndexDistance, int.MaxValue - 1);
        }

        private sealed class ReplacementOutputPaths
        {
            public string OutputPath { get; set; }

            public string DiffPath { get; set; }

            public string BmpPath { get; set; }
        }
    }
}
