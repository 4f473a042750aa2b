/*
 * Immutable value type carrying build settings passed in through its constructor. The three
 * nullable flags can carry a third, unset state beside true and false.
 */
namespace Avalonia.Telemetry;

public readonly struct BuildSettings
{
    public BuildSettings(ProjectLanguage language, BuildConfiguration configuration, bool publishing, bool? compiledBindingsByDefault, bool? xamlCompilation, bool? nameGenerator)
    {
        Language = language;
        Configuration = configuration;
        Publishing = publishing;
        CompiledBindingsByDefault = compiledBindingsByDefault;
        XamlCompilation = xamlCompilation;
        NameGenerator = nameGenerator;
    }

    public ProjectLanguage Language { get; }
    public BuildConfiguration Configuration { get; }
    public bool Publishing { get; }
    public bool? CompiledBindingsByDefault { get; }
    public bool? XamlCompilation { get; }
    public bool? NameGenerator { get; }
}
