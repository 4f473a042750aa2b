namespace Avalonia.Telemetry;

/// <summary>
/// The AI coding assistant driving a build. None, the default, means no rule matched; Other means
/// AI_AGENT named a tool that is not listed.
/// </summary>
internal enum AiAgent
{
    None,
    Crush,
    Hermes,
    GrokBot,
    Cursor,
    Kimi,
    Grok,
    GeminiCli,
    Cline,
    Codex,
    Antigravity,
    Augment,
    OpenCode,
    Goose,
    Junie,
    Pi,
    ClaudeCowork,
    ClaudeCode,
    Replit,
    GitHubCopilot,
    Kiro,
    OpenClaw,
    Devin,
    Other
}
