// Stand-in for the NuGet package Google.Cloud.Vision.V1, which the package registry here does
// not serve. src/MySetting.cs and src/OCRResult.cs import its namespace but call none of its
// members (the Vision calls live in the rest of the program), so the namespace alone is declared.
namespace Google.Cloud.Vision.V1
{
}
