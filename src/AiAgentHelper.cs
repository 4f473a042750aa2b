/*
 * Identifies the AI coding assistant driving the build from a BuildEnvironment. Detect first reads
 * AI_AGENT: a non-blank value has its version tail cut off by NameAndVersion and is looked up in
 * the case-insensitive Names table, and an unlisted name gives AiAgent.Other without any rule
 * being consulted. Without AI_AGENT, Detect walks Rules in declaration order and returns the first
 * agent whose predicate holds, so the order of Rules decides between tools whose signals overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Avalonia.Telemetry
{
    /// <summary>
    /// Reports which AI coding assistant is driving the build. The standard AI_AGENT variable
    /// takes precedence; where it is absent the agent is inferred from the variable each tool
    /// is known to set.
    /// </summary>
    internal static class AiAgentHelper
    {
        // AI_AGENT is NAME[@VERSION]; a `_<digit>` tail marks the constants that encode a version
        // into a single variable (`replit_agent_1.0.0`, `goose_1.25.1`, `codex_cli_rs_${uuid}`).
        private static readonly Regex NameAndVersion = new("^(?<name>.+?)(?:@.*|_\\d.*)?$");

        // PATH segments of `~/.pi/agent` on POSIX; `\` as well as `/` covers Windows paths.
        private static readonly Regex PiAgentPath = new(@"\.pi[\\/]agent");

        /// <summary>
        /// Keys match regardless of case, so "Cursor" and "CURSOR" both give Cursor, and several
        /// spellings share one agent, such as claude_code and claude-code.
        /// </summary>
        private static readonly Dictionary<string, AiAgent> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            { "crush", AiAgent.Crush },
            { "hermes-agent", AiAgent.Hermes },
            { "grok-bot", AiAgent.GrokBot },
            { "cursor", AiAgent.Cursor },
            { "cursor-cli", AiAgent.Cursor },
            { "kimi", AiAgent.Kimi },
            { "grok", AiAgent.Grok },
            { "gemini_cli", AiAgent.GeminiCli },
            { "cline", AiAgent.Cline },
            { "codex_cli", AiAgent.Codex },
            { "antigravity", AiAgent.Antigravity },
            { "augment-cli", AiAgent.Augment },
            { "open_code", AiAgent.OpenCode },
            { "goose", AiAgent.Goose },
            { "junie", AiAgent.Junie },
            { "pi", AiAgent.Pi },
            { "cowork", AiAgent.ClaudeCowork },
            { "claude_code", AiAgent.ClaudeCode },
            { "claude-code", AiAgent.ClaudeCode },
            { "replit", AiAgent.Replit },
            { "github-copilot", AiAgent.GitHubCopilot },
            { "github-copilot-cli", AiAgent.GitHubCopilot },
            { "kiro", AiAgent.Kiro },
            { "openclaw", AiAgent.OpenClaw },
            { "devin", AiAgent.Devin }
        };

        /// <summary>
        /// Order matters because the scan stops at the first match. GrokBot precedes Cursor because
        /// its second test also needs CURSOR_AGENT, and ClaudeCowork precedes ClaudeCode because
        /// its test contains ClaudeCode's. Pi is inferred from PATH containing .pi/agent, and Devin
        /// from a file on disk; that file check runs only when every earlier rule has failed.
        /// </summary>
        private static readonly (AiAgent Agent, Func<BuildEnvironment, bool> Matches)[] Rules =
        {
            (AiAgent.Crush, static e => e.IsSet("CRUSH")),
            (AiAgent.Hermes, static e => e.IsSet("HERMES_SESSION_ID") || e.IsSet("HERMES_AGENT")),
            (AiAgent.GrokBot, static e =>
                e.HasValue("SAND_AGENT", "1") ||
                (e.IsSet("CURSOR_AGENT") && e.HasValue("SAND_MANIFEST_V2", "1") &&
                 e.HasValue("SAND_SUPERVISOR_ENABLED", "1"))),
            (AiAgent.Cursor, static e =>
                e.IsSet("CURSOR_AGENT") || e.HasValue("CURSOR_EXTENSION_HOST_ROLE", "agent-exec")),
            (AiAgent.Kimi, static e => e.IsSet("KIMI_PLUGIN_ROOT")),
            (AiAgent.Grok, static e =>
                e.HasValue("GROK_AGENT", "1") || e.IsSet("GROK_PLUGIN_ROOT") || e.IsSet("GROK_PLUGIN_DATA")),
            (AiAgent.GeminiCli, static e => e.IsSet("GEMINI_CLI")),
            (AiAgent.Cline, static e => e.IsSet("CLINE_ACTIVE")),
            (AiAgent.Codex, static e =>
                e.IsSet("CODEX_SANDBOX") || e.IsSet("CODEX_CI") || e.IsSet("CODEX_THREAD_ID") ||
                e.IsSet("CODEX_SANDBOX_NETWORK_DISABLED")),
            (AiAgent.Antigravity, static e => e.IsSet("ANTIGRAVITY_AGENT") || e.IsSet("ANTIGRAVITY_CLI_ALIAS")),
            (AiAgent.Augment, static e => e.IsSet("AUGMENT_AGENT")),
            (AiAgent.OpenCode, static e => e.IsSet("OPENCODE_CLIENT") || e.IsSet("OPENCODE")),
            (AiAgent.Goose, static e => e.IsSet("GOOSE_PROVIDER") || e.IsSet("GOOSE_TERMINAL")),
            (AiAgent.Junie, static e => e.IsSet("JUNIE_SHIM_PATH")),
            (AiAgent.Pi, static e => PiAgentPath.IsMatch(e.Get("PATH") ?? string.Empty)),
            (AiAgent.ClaudeCowork, static e =>
                e.IsSet("CLAUDE_CODE_IS_COWORK") && (e.IsSet("CLAUDECODE") || e.IsSet("CLAUDE_CODE"))),
            (AiAgent.ClaudeCode, static e => e.IsSet("CLAUDECODE") || e.IsSet("CLAUDE_CODE")),
            (AiAgent.Replit, static e => e.IsSet("REPL_ID")),
            (AiAgent.GitHubCopilot, static e =>
                e.IsSet("COPILOT_MODEL") || e.IsSet("COPILOT_ALLOW_ALL") || e.IsSet("COPILOT_GITHUB_TOKEN")),
            (AiAgent.OpenClaw, static e => e.IsSet("OPENCLAW_SHELL")),
            (AiAgent.Devin, static _ => System.IO.File.Exists("/opt/.devin"))
        };

        public static AiAgent Detect(BuildEnvironment environment)
        {
            var aiAgent = environment.Get("AI_AGENT");
            // A value that is empty or only whitespace counts as absent, so the rule scan below
            // still runs.
            if (aiAgent is not null && aiAgent.Trim().Length > 0)
            {
                // The lazy name group stops at the first @, or at an underscore followed by a
                // digit: "goose_1.25.1" yields "goose", and " cursor@beta " is trimmed and yields
                // "cursor".
                var name = NameAndVersion.Match(aiAgent.Trim()).Groups["name"].Value;
                // An explicit AI_AGENT always decides the result: an unlisted name returns Other
                // even when a rule below would have matched.
                return Names.TryGetValue(name, out var agent) ? agent : AiAgent.Other;
            }

            // When no rule matches, FirstOrDefault returns the default tuple, so the result is the
            // default value of AiAgent.
            return Rules.FirstOrDefault(r => r.Matches(environment)).Agent;
        }
    }
}
