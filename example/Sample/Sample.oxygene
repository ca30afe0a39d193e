<Project DefaultTargets="Build" xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
  <PropertyGroup>
    <ProjectGuid>{6B2E5A10-3C4D-4E8F-9A1B-2C3D4E5F6A7B}</ProjectGuid>
    <AssemblyName>Sample</AssemblyName>
    <OutputType>Library</OutputType>
    <OutputPath>bin\$(Configuration)\</OutputPath>
    <DisableDebugLaunch>True</DisableDebugLaunch>
  </PropertyGroup>
  <ItemGroup>
    <Compile Include="Default.aspx.pas" />
    <Reference Include="System.Web" />
    <ProjectReference Include="..\Library\Library.oxygene">
      <Project>{0D7C1E22-9B8A-4F6E-8D5C-4B3A29180F7E}</Project>
    </ProjectReference>
    <AvailableItemName Include="Content" />
    <AvailableItemName Include="EmbeddedResource" />
  </ItemGroup>
  <UsingTask TaskName="Stubs.Warning" AssemblyFile="$(MSBuildProjectDirectory)/../bin/Debug/net48/Stubs.dll" />
  <UsingTask TaskName="Stubs.Error" AssemblyFile="$(MSBuildProjectDirectory)/../bin/Debug/net48/Stubs.dll" />
  <Target Name="Build">
    <Message Text="Building $(AssemblyName) ($(Configuration))" Importance="high" />
    <Stubs.Warning Text="Variable 'lCount' is assigned but never used" File="Default.aspx.pas" LineNumber="20" ColumnNumber="7" Code="W5" />
    <Stubs.Error Text="Unknown identifier 'Labell'" File="Default.aspx.pas" LineNumber="21" ColumnNumber="3" Code="E26" />
  </Target>
  <Target Name="Rebuild">
    <Message Text="Rebuilding $(AssemblyName) ($(Configuration))" Importance="high" />
    <CallTarget Targets="Build" />
  </Target>
</Project>
