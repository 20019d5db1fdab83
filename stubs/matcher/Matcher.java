// Stand-in for the colour-hash matcher Matcher.jar (/home/sarv/server-sarv-deploy/java/).
// Usage: java -jar Matcher.jar <programFile> 0 <versionsDir> <IDRegistro> <outFile>
// Reads the "ID,Red,Green,Blue" lines of the recording and of each
// <versionsDir>/<IDPais>/<IDVersion>_all8.txt, slides each version over the recording and writes
// the JSON list of the places where it matches (the fields of clsMonitoreo).
import java.io.IOException;
import java.nio.charset.StandardCharsets;
import java.nio.file.DirectoryStream;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.time.LocalDateTime;
import java.util.ArrayList;
import java.util.List;
import java.util.Locale;

public class Matcher {
    static final double FPS = 29.97;
    static final double MAX_DIFF = 12.0;
    static final int MIN_FRAMES = 10;

    static int[][] read(Path file) throws IOException {
        List<int[]> rows = new ArrayList<>();
        for (String line : Files.readAllLines(file, StandardCharsets.UTF_8)) {
            String[] p = line.trim().split(",");
            if (p.length < 4) continue;
            rows.add(new int[] { Integer.parseInt(p[1]), Integer.parseInt(p[2]), Integer.parseInt(p[3]) });
        }
        return rows.toArray(new int[0][]);
    }

    /** Mean absolute difference per channel of the version placed at offset, or +inf past the limit. */
    static double diff(int[][] prog, int[][] ver, int offset) {
        double limit = MAX_DIFF * ver.length * 3, sum = 0;
        for (int i = 0; i < ver.length; i++) {
            for (int c = 0; c < 3; c++) sum += Math.abs(prog[offset + i][c] - ver[i][c]);
            if (sum > limit) return Double.POSITIVE_INFINITY;
        }
        return sum / (ver.length * 3.0);
    }

    static String q(String s) { return "\"" + s + "\""; }

    public static void main(String[] args) throws IOException {
        int[][] prog = read(Paths.get(args[0]));
        Path versionsDir = Paths.get(args[2]);
        String id = args[3];
        int idPais = Integer.parseInt(id.substring(0, 3));
        int canal = Integer.parseInt(id.substring(12, 15));
        LocalDateTime inicio = LocalDateTime.of(2000 + Integer.parseInt(id.substring(3, 5)), 1, 1, 0, 0)
                .plusDays(Integer.parseInt(id.substring(5, 8)) - 1)
                .plusHours(Integer.parseInt(id.substring(8, 10)))
                .plusMinutes(Integer.parseInt(id.substring(10, 12)));
        List<String> found = new ArrayList<>();
        Path dir = versionsDir.resolve(String.valueOf(idPais));
        if (Files.isDirectory(dir)) {
            try (DirectoryStream<Path> files = Files.newDirectoryStream(dir, "*_all8.txt")) {
                for (Path f : files) {
                    int idVersion = Integer.parseInt(f.getFileName().toString().split("_")[0]);
                    int[][] ver = read(f);
                    if (ver.length < MIN_FRAMES || ver.length > prog.length) continue;
                    long r = 0, g = 0, b = 0;
                    for (int[] v : ver) { r += v[0]; g += v[1]; b += v[2]; }
                    int o = 0;
                    while (o <= prog.length - ver.length) {
                        double d = diff(prog, ver, o);
                        if (d == Double.POSITIVE_INFINITY) { o++; continue; }
                        int best = o;
                        for (int k = o + 1; k <= Math.min(o + ver.length, prog.length - ver.length); k++) {
                            double dk = diff(prog, ver, k);
                            if (dk < d) { d = dk; best = k; }
                        }
                        double seg = best / FPS;
                        double similitud = 100.0 - d * 100.0 / 255.0;
                        found.add(String.format(Locale.ROOT,
                                "{\"IDVersion\":%d,\"Duracion\":%.2f,\"FechaHora\":%s,\"IDCanal\":%d,\"IDPais\":%d,\"Cuadrante\":0,"
                                        + "\"Similitud\":%.2f,\"Red\":%d,\"Green\":%d,\"Blue\":%d,\"IDentificador\":%s,"
                                        + "\"AnalisisSegundos\":%.2f,\"Similitud2\":%.2f}",
                                idVersion, ver.length / FPS, q(inicio.plusNanos((long) (seg * 1e9)).withNano(0).toString()), canal, idPais,
                                similitud, r / ver.length, g / ver.length, b / ver.length, q(id + "_" + idVersion + "_" + best), seg, similitud));
                        o = best + ver.length;
                    }
                }
            }
        }
        Files.write(Paths.get(args[4]), ("[" + String.join(",", found) + "]").getBytes(StandardCharsets.UTF_8));
    }
}
