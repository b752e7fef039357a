namespace MelraNo.Data;

// 파일 하나의 가져오기 결과.
public sealed record ImportFileResult(string FileName, ImportResult Result);
