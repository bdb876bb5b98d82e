// Stand-in for the Minecraft client, "downloaded" by the CmlLib stand-in and run with `java 1.20.1.java`.
// It prints its start as log4j XML events, the way the real client prints them for launchers, then runs a
// few seconds and exits 0. Nothing is drawn.
import java.io.File;
import java.lang.management.ManagementFactory;
import java.util.HashMap;
import java.util.Map;

public class StandInClient {
    public static void main(String[] args) throws Exception {
        Map<String, String> options = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i += 2) options.put(args[i], args[i + 1]);

        String xmx = ManagementFactory.getRuntimeMXBean().getInputArguments().stream()
                .filter(a -> a.startsWith("-Xmx")).findFirst().orElse("default");
        event("INFO", "Setting user: " + options.get("--username") + " (" + options.get("--uuid") + ")", null);
        event("INFO", "Minecraft " + options.get("--version") + ", maximum heap " + xmx + " ("
                + Runtime.getRuntime().maxMemory() / (1024 * 1024) + " MB)", null);
        File[] mods = new File(options.getOrDefault("--gameDir", "."), "mods").listFiles(File::isFile);
        if (mods != null) for (File mod : mods) event("INFO", "Found mod file " + mod.getName(), null);
        String token = System.getProperty("belnorel.token");
        event("INFO", token == null || token.isEmpty() ? "No launcher token passed" : "Launcher token passed", null);
        event("WARN", "Failed to load the realms news feed", new IllegalStateException("No network in the stand-in game"));
        System.err.println("OpenGL is not available in the stand-in game, nothing is drawn");
        Thread.sleep(3000);
        event("INFO", "Stopping!", null);
    }

    static void event(String level, String message, Throwable error) {
        StringBuilder out = new StringBuilder();
        out.append("<log4j:Event logger=\"net.minecraft.client.Minecraft\" timestamp=\"").append(System.currentTimeMillis())
           .append("\" level=\"").append(level).append("\" thread=\"Render thread\">\n");
        out.append("  <log4j:Message><![CDATA[").append(message).append("]]></log4j:Message>\n");
        if (error != null) {
            StringBuilder trace = new StringBuilder(error.toString());
            for (StackTraceElement frame : error.getStackTrace()) trace.append("\n\tat ").append(frame);
            out.append("  <log4j:Throwable><![CDATA[").append(trace).append("\n]]></log4j:Throwable>\n");
        }
        out.append("</log4j:Event>");
        System.out.println(out);
        System.out.flush();
    }
}
