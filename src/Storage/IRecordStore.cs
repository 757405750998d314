/*
 * Stores records under relative references and exposes the storage layout, existence checks, byte
 * reads, writes for new records, plain and conditional replacement, deletion and directory
 * listing. The conditional replace takes the expected current bytes as well as the new ones.
 */
namespace Privevio.NicState.Storage;

/// <summary>相対参照で記録を読み書きする保存先。</summary>
public interface IRecordStore
{
    StorageLayout Layout { get; }
    bool Exists(string relativeRef);
    byte[] Read(string relativeRef);
    void WriteNew(string relativeRef, byte[] utf8);
    void Replace(string relativeRef, byte[] utf8);
    void ReplaceIfUnchanged(string relativeRef, byte[] expected, byte[] utf8);
    bool Delete(string relativeRef);
    IReadOnlyList<string> List(string relativeDirRef);
}
